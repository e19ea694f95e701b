using Rhino;
using Rhino.Geometry;

namespace ZenviNia.GGRhino
{
    // The structural model is in metres; the Rhino document has its own units.
    public static class GGRhino
    {
        public static double mScaleToCAD
        {
            get
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                return doc == null ? 1 : RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            }
        }
        public static double mScaleFromCAD { get { return 1 / mScaleToCAD; } }
        public static Transform mXformToCAD { get { return Transform.Scale(Point3d.Origin, mScaleToCAD); } }
    }
}
