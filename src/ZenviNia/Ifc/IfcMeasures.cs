/*
 * Typed IFC values: a measure wraps one double and prints as its upper-cased class name around the
 * number, and IfcLabel wraps a string. Parse reverses this by splitting a STEP field at its first
 * parenthesis and looking the name up in a table of every concrete IfcValue type in the assembly.
 * It builds a label from the quoted text, and any other type from the parsed double through a
 * constructor taking one double. A new measure class therefore only needs such a constructor to be
 * readable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    public interface IfcValue
    {
        object Value { get; }
        string ValueString { get; }
    }

    [Serializable]
    public abstract class IfcMeasureValue : IfcValue
    {
        internal double mValue;
        public object Value { get { return mValue; } }
        /// <summary>
        /// The name comes from the runtime type, so an IfcLengthMeasure holding 0.1 writes
        /// IFCLENGTHMEASURE followed by the number as formatted by ParserSTEP.DoubleToString in
        /// parentheses.
        /// </summary>
        public string ValueString { get { return GetType().Name.ToUpper() + "(" + ParserSTEP.DoubleToString(mValue) + ")"; } }
        protected IfcMeasureValue(double value) { mValue = value; }
        public override string ToString() { return ValueString; }

        /// <summary>
        /// Maps each upper-cased class name to its type; it is filled on the first Parse call and
        /// reused afterwards.
        /// </summary>
        private static Dictionary<string, Type> mValueTypes;
        // Reads a typed STEP value such as IFCLABEL('x') or IFCLENGTHMEASURE(0.1); null for $ or an unknown type.
        internal static IfcValue Parse(string field)
        {
            // open < 1 rejects a field with no parenthesis or one that starts with "(". Together
            // with the EndsWith test it turns "$" and untyped values into null.
            int open = field.IndexOf('(');
            if (open < 1 || !field.EndsWith(")"))
                return null;
            if (mValueTypes == null)
                mValueTypes = typeof(IfcValue).Assembly.GetTypes().Where(t => typeof(IfcValue).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface).ToDictionary(t => t.Name.ToUpper(), t => t);
            Type type;
            // The name is trimmed and upper-cased, so IfcLabel(...) and IFCLABEL(...) find the
            // same type.
            if (!mValueTypes.TryGetValue(field.Substring(0, open).Trim().ToUpper(), out type))
                return null;
            // This is the text between the first "(" and the final ")". For "IFCLABEL('x')" open
            // is 8 and the length is 13, so Substring(9, 3) gives "'x'".
            string inner = field.Substring(open + 1, field.Length - open - 2);
            if (type == typeof(IfcLabel))
            {
                int pos = 0;
                return new IfcLabel(ParserSTEP.StripString(inner, ref pos, inner.Length));
            }
            // Every concrete IfcValue other than IfcLabel is built here with one double argument;
            // a type lacking that constructor makes Activator.CreateInstance throw.
            return Activator.CreateInstance(type, ParserSTEP.ParseDouble(inner)) as IfcValue;
        }
    }

    [Serializable]
    public class IfcLabel : IfcValue
    {
        internal string mValue;
        public object Value { get { return mValue; } }
        /// <summary>
        /// Null and empty text both write IFCLABEL(''); other text goes through
        /// ParserSTEP.StringToString.
        /// </summary>
        public string ValueString { get { return "IFCLABEL(" + (string.IsNullOrEmpty(mValue) ? "''" : ParserSTEP.StringToString(mValue)) + ")"; } }
        public IfcLabel(string value) { mValue = value; }
        /// <summary>
        /// Unlike the measures, ToString gives the bare text rather than the STEP form.
        /// </summary>
        public override string ToString() { return mValue; }
    }

    /// <summary>
    /// Each measure class only forwards its double to IfcMeasureValue; the class name alone decides
    /// the STEP keyword that ValueString writes and Parse recognises.
    /// </summary>
    [Serializable]
    public class IfcLengthMeasure : IfcMeasureValue { public IfcLengthMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcAreaMeasure : IfcMeasureValue { public IfcAreaMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcVolumeMeasure : IfcMeasureValue { public IfcVolumeMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcMassMeasure : IfcMeasureValue { public IfcMassMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcForceMeasure : IfcMeasureValue { public IfcForceMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcThermodynamicTemperatureMeasure : IfcMeasureValue { public IfcThermodynamicTemperatureMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcLinearStiffnessMeasure : IfcMeasureValue { public IfcLinearStiffnessMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcRotationalStiffnessMeasure : IfcMeasureValue { public IfcRotationalStiffnessMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcMomentOfInertiaMeasure : IfcMeasureValue { public IfcMomentOfInertiaMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcModulusOfElasticityMeasure : IfcMeasureValue { public IfcModulusOfElasticityMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcPositiveRatioMeasure : IfcMeasureValue { public IfcPositiveRatioMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcThermalExpansionCoefficientMeasure : IfcMeasureValue { public IfcThermalExpansionCoefficientMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcMassDensityMeasure : IfcMeasureValue { public IfcMassDensityMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcPressureMeasure : IfcMeasureValue { public IfcPressureMeasure(double value) : base(value) { } }
    [Serializable]
    public class IfcDynamicViscosityMeasure : IfcMeasureValue { public IfcDynamicViscosityMeasure(double value) : base(value) { } }
}
