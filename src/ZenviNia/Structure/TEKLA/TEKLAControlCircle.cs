/*
 * Creates or updates a Tekla ControlCircle keyed by uuid in op.controlObjects.Circles. The circle
 * is passed as three points on it, scaled by 1000, and its extension is scaled the same way. A
 * missing key inserts a new circle, and an existing one is modified in place.
 */
using Tekla.Structures.Model;

namespace ZenviNia.Structure.TEKLA
{
    /// <summary>
    /// Generates a ControlCircle, a graphical dimensioning element commonly used for circular column grids.
    /// </summary>
    public class TEKLAControlCircle : TEKLAControlCurve
    {
        /// <summary>
        /// Rhino.Geometry.Circle defining geometry
        /// </summary>
		internal Rhino.Geometry.Circle Circle = Rhino.Geometry.Circle.Unset;

        internal TEKLAControlCircle(Rhino.Geometry.Circle c, string n, System.Drawing.Color col, double ext) { Circle = c; name = n; color = col; Extension = ext; }
        internal override bool ApplyToModel(TEKLAPart.GenerateOptions op)
        {
            Tekla.Structures.Model.ControlCircle cc;
            // PointAt takes an angle in radians, so 0, 0.5 and 1 give three distinct points that
            // fix the circle. For radius 2 centred at the world origin in the XY plane, they
            // become (2000,0,0), (1755.2,958.9,0) and (1080.6,1683.0,0).
            Rhino.Geometry.Point3d p = Circle.PointAt(0) * 1000;
            Tekla.Structures.Geometry3d.Point pt1 = new Tekla.Structures.Geometry3d.Point(p.X, p.Y, p.Z);
            p = Circle.PointAt(0.5) * 1000;
            Tekla.Structures.Geometry3d.Point pt2 = new Tekla.Structures.Geometry3d.Point(p.X, p.Y, p.Z);
            p = Circle.PointAt(1) * 1000;
            Tekla.Structures.Geometry3d.Point pt3 = new Tekla.Structures.Geometry3d.Point(p.X, p.Y, p.Z);
            if (!op.controlObjects.Circles.ContainsKey(uuid))
            {
                cc = new ControlCircle();
                cc.Identifier = new Tekla.Structures.Identifier(uuid);
                cc.Point1 = pt1; cc.Point2 = pt2; cc.Point3 = pt3;
                ControlCircle.ControlCircleColorEnum res = default(ControlCircle.ControlCircleColorEnum);
                // The parse succeeds only when the color's name matches an enum member. Otherwise
                // the circle keeps its default color.
                if (System.Enum.TryParse(color.Name, out res))
                    cc.Color = res;
                cc.Extension = Extension * 1000;
                cc.Insert();
            }
            else
            {
                cc = op.controlObjects.Circles[uuid];
                cc.Point1 = pt1; cc.Point2 = pt2; cc.Point3 = pt3;
                if (!string.IsNullOrEmpty(name))
                    cc.Identifier = new Tekla.Structures.Identifier(name);
                ControlCircle.ControlCircleColorEnum res = default(ControlCircle.ControlCircleColorEnum);
                if (System.Enum.TryParse(color.Name, out res))
                    cc.Color = res;
                cc.Extension = Extension * 1000;
                cc.Modify();
            }
            return true;
        }
    }
}
