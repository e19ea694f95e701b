/*
 * Holds the tolerances and switches used when geometry is converted to IFC items, a default
 * tessellation hook, and helpers that turn STEP list fields into numbers and numbers back into
 * bracketed STEP lists. ConversionOptions takes its three tolerances from a GeometryToIfcOptions
 * and adds two flags that both start false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    public abstract partial class IfcRepresentationItem
    {
        /// <summary>
        /// Returns null unless a subtype overrides it, so callers get null for any item with no
        /// tessellated form.
        /// </summary>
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
        /// <summary>
        /// Splits a list field into its items and parses each one with the STEP double parser.
        /// </summary>
        internal static List<double> ParseStepDoubles(string field) { return ParserSTEP.SplitList(field).ConvertAll(x => ParserSTEP.ParseDouble(x)); }
        /// <summary>
        /// Items are parsed with the invariant culture, and an item that is not an integer makes
        /// int.Parse throw.
        /// </summary>
        internal static List<int> ParseStepInts(string field) { return ParserSTEP.SplitList(field).ConvertAll(x => int.Parse(x, CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Joins the items with commas inside brackets, with no spaces. StepInts of 1, 2, 3 gives
        /// (1,2,3), and an empty sequence gives ().
        /// </summary>
        internal static string StepList(IEnumerable<string> values) { return "(" + string.Join(",", values) + ")"; }
        internal static string StepDoubles(IEnumerable<double> values) { return StepList(values.Select(x => ParserSTEP.DoubleToString(x))); }
        internal static string StepInts(IEnumerable<int> values) { return StepList(values.Select(x => x.ToString(CultureInfo.InvariantCulture))); }
        #endregion
    }
}
