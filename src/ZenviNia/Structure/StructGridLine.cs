/*
 * Represents a named grid line as a curve. The curve can be exported as an IFC grid axis, or drawn
 * into the active Rhino document with a text dot label at its start. addToDocument records the ids
 * of both added objects, and deleteObj removes the dot before the base class removes the curve.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

using ZenviNia.Ifc;

namespace ZenviNia.Structure
{
    public class StructGridLine : StructObj
    {
        internal Guid textDotId = Guid.Empty;
        public Curve mCurve = null ;
        public StructGridLine(): base() 
        {
        }
        public StructGridLine(int id, string name): base(id, name) 
        {
        }
        internal StructGridLine(int id, string name, Curve curve)
            : base(id, name)
        {
            mCurve = curve;
        }
        /// <summary>
        /// Works on a duplicate so scaling never alters the stored curve; null if no curve is set.
        /// </summary>
        public Curve getCurve(bool scale)
        {
            if (mCurve == null)
                return null;
            Curve c = mCurve.DuplicateCurve();
            if (scale)
                c.Scale(GGRhino.GGRhino.mScaleToCAD);
            return c;
        }
        internal static StructGridLine Create(int id, string name, Curve cv)
        {
            return null;
        }
        /// <summary>
        /// Gives the angle of the vector's XY direction in radians, in (−π, π]; an X near zero
        /// counts as vertical. For (−1, 1), Abs(atan(−1)) is π/4, X&lt;0 turns it into 3π/4, and
        /// Y≥0 keeps that value. A zero vector gives π/2.
        /// </summary>
        internal static double getPlanarAngle(Vector3d vec)
        {
            double tolerance = 0.00000001;
            double angle = Math.PI / 2;
            if (Math.Abs(vec.X) >= tolerance)
            {
                angle = Math.Abs(Math.Atan(vec.Y / vec.X));
                if (vec.X < 0)
                    angle = Math.PI - angle;
            }
            if (vec.Y < 0)
                angle *= (-1);
            return angle;
        }

        internal IfcGridAxis toIfc(DatabaseIfc db)
        {
            Curve c = getCurve(false);
            // Uses the unscaled curve. The database tolerance serves as both distance tolerances,
            // and one degree is the angle tolerance.
            return new IfcGridAxis(name, IfcCurve.getCurve(db, c, new IfcRepresentationItem.CurveContext(db.Tolerance, db.Tolerance, Math.PI / 180), new List<int>()), true);
        }
        internal bool addToDocument()
        {
            Rhino.Geometry.Curve c = getCurve(false);
            if (c != null)
            {
                // The curve is transformed by mXformToCAD instead of scaled. The method returns
                // true even when no curve is set.
                c.Transform(GGRhino.GGRhino.mXformToCAD);
                ObjectAttributes attr = RhinoDoc.ActiveDoc.CreateDefaultAttributes();
                attr.LayerIndex = StructureModel.msmActive.mDrawModel.LayerIndex;
                attr.Name = name;
                uuid = RhinoDoc.ActiveDoc.Objects.AddCurve(c, attr);
                TextDot td = new TextDot(name, c.PointAtStart);
                textDotId = RhinoDoc.ActiveDoc.Objects.AddTextDot(td, attr);
            }
            return true;
        }
        public override bool deleteObj()
        {
            RhinoDoc.ActiveDoc.Objects.Delete(textDotId, true);
            return base.deleteObj();
        }
    }
}
