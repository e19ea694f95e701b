// Stand-in for Grasshopper (Grasshopper.Kernel): component base that registers its parameters, takes input data from the host, runs SolveInstance and keeps outputs, runtime messages and menu items, written for ZenviNia's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Grasshopper.Kernel
{
    public abstract class GH_Component
    {
        private readonly List<GH_Param> mInputs = new List<GH_Param>();
        private readonly List<GH_Param> mOutputs = new List<GH_Param>();
        private readonly Dictionary<GH_RuntimeMessageLevel, List<string>> mMessages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(mInputs));
            RegisterOutputParams(new GH_OutputParamManager(mOutputs));
        }

        /// <summary>
        /// Name and nickname are fixed here at construction, whereas Grasshopper lets both be set,
        /// as when a user renames a component.
        /// </summary>
        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public bool Hidden { get; set; }

        public abstract Guid ComponentGuid { get; }

        protected virtual Bitmap Icon
        {
            get { return null; }
        }

        public virtual GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        public IReadOnlyList<GH_Param> Inputs
        {
            get { return mInputs.AsReadOnly(); }
        }

        public IReadOnlyList<GH_Param> Outputs
        {
            get { return mOutputs.AsReadOnly(); }
        }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>
        /// Grasshopper components have no such method; there, input data comes from wired sources
        /// or from the persistent data of each parameter.
        /// </summary>
        public void SetInput(int index, object value)
        {
            SetInputList(index, new object[] { value });
        }

        public void SetInput(string nameOrNickname, object value)
        {
            SetInput(IndexOf(mInputs, nameOrNickname, true), value);
        }

        public void SetInputList(int index, IEnumerable values)
        {
            List<object> data = mInputs[index].Data;
            data.Clear();
            foreach (object o in values)
                data.Add(o);
        }

        public void SetInputList(string nameOrNickname, IEnumerable values)
        {
            SetInputList(IndexOf(mInputs, nameOrNickname, true), values);
        }

        // As in Grasshopper, an input that is not optional and holds neither data nor a default
        // stops the solution with a warning.
        public bool Solve()
        {
            foreach (GH_Param p in mOutputs)
                p.Data.Clear();
            mMessages.Clear();
            foreach (GH_Param p in mInputs)
            {
                if (!p.Optional && !p.HasData)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + p.NickName + " failed to collect data");
                    return false;
                }
            }
            SolveInstance(new GH_DataAccess(this, mInputs, mOutputs));
            return true;
        }

        /// <summary>
        /// Grasshopper components have no such getter; there, output data flows on to the
        /// parameters wired to it.
        /// </summary>
        public object GetOutput(int index)
        {
            List<object> data = mOutputs[index].Data;
            return data.Count > 0 ? data[0] : null;
        }

        public object GetOutput(string nameOrNickname)
        {
            return GetOutput(IndexOf(mOutputs, nameOrNickname, true));
        }

        public IList<object> GetOutputList(int index)
        {
            return mOutputs[index].Data.AsReadOnly();
        }

        public IList<object> GetOutputList(string nameOrNickname)
        {
            return GetOutputList(IndexOf(mOutputs, nameOrNickname, true));
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            List<string> list;
            if (!mMessages.TryGetValue(level, out list))
                mMessages[level] = list = new List<string>();
            list.Add(text);
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            List<string> list;
            if (mMessages.TryGetValue(level, out list))
                return list.AsReadOnly();
            return new string[0];
        }

        // The base component adds no items of its own.
        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
        }

        /// <summary>
        /// No such call exists in Grasshopper; here the menu is built anew for each call, and the
        /// first top-level menu item with that text is clicked.
        /// </summary>
        public bool ClickMenuItem(string text)
        {
            using (ToolStripDropDownMenu menu = new ToolStripDropDownMenu())
            {
                AppendAdditionalMenuItems(menu);
                foreach (ToolStripItem item in menu.Items)
                {
                    if (item is ToolStripMenuItem && item.Text == text)
                    {
                        item.PerformClick();
                        return true;
                    }
                }
            }
            return false;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            if (click != null)
                item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            ToolStripSeparator separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        // Names are matched before nicknames, so a nickname shared by two parameters finds the first.
        internal static int IndexOf(List<GH_Param> list, string nameOrNickname, bool mustExist)
        {
            int index = list.FindIndex(p => p.Name == nameOrNickname);
            if (index < 0)
                index = list.FindIndex(p => p.NickName == nameOrNickname);
            if (index < 0 && mustExist)
                throw new ArgumentException("No parameter " + nameOrNickname);
            return index;
        }

        /// <summary>
        /// Grasshopper's input manager has many more Add methods, such as AddNumberParameter and
        /// AddCurveParameter; this one covers only text, boolean and generic inputs.
        /// </summary>
        public class GH_InputParamManager
        {
            private readonly List<GH_Param> mParams;

            internal GH_InputParamManager(List<GH_Param> parameters)
            {
                mParams = parameters;
            }

            public IGH_Param this[int index]
            {
                get { return mParams[index]; }
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            {
                mParams.Add(new GH_Param(name, nickname, description, access, null));
                return mParams.Count - 1;
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
            {
                mParams.Add(new GH_Param(name, nickname, description, access, @default));
                return mParams.Count - 1;
            }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
            {
                mParams.Add(new GH_Param(name, nickname, description, access, null));
                return mParams.Count - 1;
            }
        }

        /// <summary>
        /// Grasshopper's output manager likewise has many more Add methods; this one adds only text
        /// outputs.
        /// </summary>
        public class GH_OutputParamManager
        {
            private readonly List<GH_Param> mParams;

            internal GH_OutputParamManager(List<GH_Param> parameters)
            {
                mParams = parameters;
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            {
                mParams.Add(new GH_Param(name, nickname, description, access, null));
                return mParams.Count - 1;
            }
        }
    }
}
