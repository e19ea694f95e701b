using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    public abstract partial class IfcRepresentationItem
    {
        internal virtual IfcRepresentationItem ToTessellated(IfcRoot.RootContext context) { return null; }

        public class CurveContext
        {
            private double mTolerance, mDeviationTolerance, mAngleTolerance;
            public double Tolerance { get { return mTolerance; } set { mTolerance = value; } }
            public double DeviationTolerance { get { return mDeviationTolerance; } set { mDeviationTolerance = value; } }
            public double AngleTolerance { get { return mAngleTolerance; } set { mAngleTolerance = value; } }
            public CurveContext(double tolerance, double deviationTolerance, double angleTolerance)
            {
                mTolerance = tolerance;
                mDeviationTolerance = deviationTolerance;
                mAngleTolerance = angleTolerance;
            }
        }
        public class ConversionOptions : CurveContext
        {
            private bool mClosedShell = false, mIsClosed = false;
            public bool ClosedShell { get { return mClosedShell; } set { mClosedShell = value; } }
            public bool IsClosed { get { return mIsClosed; } set { mIsClosed = value; } }
            public ConversionOptions(GeometryToIfcOptions options) : base(options.Tolerance, options.DeviationTolerance, options.AngleTolerance) { }
        }

        #region STEP lists
        // "(a,b,(c,d))" gives "a", "b" and "(c,d)"; "$" and "()" give an empty list.
        internal static List<string> SplitStepList(string field)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(field))
                return result;
            field = field.Trim();
            if (field.Length < 2 || field[0] != '(')
                return result;
            int depth = 0, start = 1;
            for (int i = 1; i < field.Length - 1; i++)
            {
                char c = field[i];
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == ',' && depth == 0)
                {
                    result.Add(field.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            string last = field.Substring(start, field.Length - 1 - start).Trim();
            if (last.Length > 0)
                result.Add(last);
            return result;
        }
        internal static T Link<T>(int id, System.Collections.Concurrent.ConcurrentDictionary<int, BaseClassIfc> dictionary) where T : class
        {
            BaseClassIfc result;
            return id > 0 && dictionary.TryGetValue(id, out result) ? result as T : null;
        }
        // "#12" gives 12; "$" and "*" give 0.
        internal static int LinkId(string field)
        {
            int id;
            return field != null && field.Length > 1 && field[0] == '#' && int.TryParse(field.Substring(1), out id) ? id : 0;
        }
        internal static double ParseStepDouble(string value)
        {
            return double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        internal static List<double> ParseStepDoubles(string field) { return SplitStepList(field).ConvertAll(x => ParseStepDouble(x)); }
        internal static List<int> ParseStepInts(string field) { return SplitStepList(field).ConvertAll(x => int.Parse(x, CultureInfo.InvariantCulture)); }
        internal static string StepList(IEnumerable<string> values) { return "(" + string.Join(",", values) + ")"; }
        internal static string StepDoubles(IEnumerable<double> values) { return StepList(values.Select(x => ParserSTEP.DoubleToString(x))); }
        internal static string StepInts(IEnumerable<int> values) { return StepList(values.Select(x => x.ToString(CultureInfo.InvariantCulture))); }
        #endregion
    }
}
