// Stand-in for Grasshopper (Grasshopper.Kernel): data access handed to SolveInstance, serving the host's inputs and keeping the outputs, written for ZenviNia's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Grasshopper's IGH_DataAccess also has GetDataTree, SetDataTree and the Iteration counter;
    /// this stub serves single items and lists only.
    /// </summary>
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component mComponent;
        private readonly List<GH_Param> mInputs;
        private readonly List<GH_Param> mOutputs;

        internal GH_DataAccess(GH_Component component, List<GH_Param> inputs, List<GH_Param> outputs)
        {
            mComponent = component;
            mInputs = inputs;
            mOutputs = outputs;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= mInputs.Count)
                return false;
            IList<object> items = mInputs[index].Items;
            if (items.Count == 0 || items[0] == null)
                return false;
            T result;
            if (!Cast(items[0], out result))
                return false;
            destination = result;
            return true;
        }

        public bool GetData<T>(string name, ref T destination)
        {
            return GetData(GH_Component.IndexOf(mInputs, name, false), ref destination);
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= mInputs.Count)
                return false;
            IList<object> items = mInputs[index].Items;
            if (items.Count == 0)
                return false;
            foreach (object o in items)
            {
                T result;
                if (o != null && Cast(o, out result))
                    list.Add(result);
            }
            return true;
        }

        public bool SetData(int paramIndex, object data)
        {
            return SetDataList(paramIndex, new object[] { data });
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (paramIndex < 0 || paramIndex >= mOutputs.Count)
                return false;
            List<object> list = mOutputs[paramIndex].Data;
            list.Clear();
            foreach (object o in data)
                list.Add(o);
            return true;
        }

        // A value is taken as it is, through its goo wrapper, or by conversion of plain values
        // such as numbers, booleans and text.
        private bool Cast<T>(object value, out T result)
        {
            result = default(T);
            if (value is T)
            {
                result = (T)value;
                return true;
            }
            IGH_Goo goo = value as IGH_Goo;
            if (goo != null)
            {
                if (goo.CastTo(ref result))
                    return true;
                value = goo.ScriptVariable();
                if (value is T)
                {
                    result = (T)value;
                    return true;
                }
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
            {
                try
                {
                    result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                {
                    result = default(T);
                }
            }
            mComponent.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + (value == null ? "null" : value.GetType().Name) + " to " + typeof(T).Name);
            return false;
        }
    }
}
