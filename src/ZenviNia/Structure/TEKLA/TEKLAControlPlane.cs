using Tekla.Structures.Model;

namespace ZenviNia.Structure.TEKLA
{
    /// <summary>
    /// Generates a ControlPlane, a graphical element to adjust the origin and x and y axis of construction plane
    /// </summary>
    public class TEKLAControlPlane : TEKLAControlGeometry
    {
        internal bool IsMagnetic = false;
        /// <summary>
        /// Rhino.Geometry.Plane instance defining the location and orientation of the element
        /// </summary>
		internal Rhino.Geometry.Plane Plane = Rhino.Geometry.Plane.Unset;
        internal double ScaleX = 1;
        internal double ScaleY = 1;

        internal TEKLAControlPlane(Rhino.Geometry.Plane pl, string n, bool mag, double xl, double yl) { Plane = pl; name = n; IsMagnetic = mag; ScaleX = xl; ScaleY = yl; }
        
        internal override bool ApplyToModel(TEKLAPart.GenerateOptions op)
        {
            string s = uuid.ToString();
            Tekla.Structures.Model.Plane teklaPlane = new Tekla.Structures.Model.Plane();
            Rhino.Geometry.Point3d p = Plane.Origin * 1000;
            teklaPlane.Origin = new Tekla.Structures.Geometry3d.Point(p.X, p.Y, p.Z);

            // Axis lengths carry the scale factors as well as the metre-to-millimetre factor, so
            // ScaleX = 2 turns a unit X axis into a 2000 mm vector.
            Rhino.Geometry.Vector3d v = ScaleX * 1000 * Plane.XAxis;
            teklaPlane.AxisX = new Tekla.Structures.Geometry3d.Vector(v.X, v.Y, v.Z);
            v = ScaleY * 1000 * Plane.YAxis;
            teklaPlane.AxisY = new Tekla.Structures.Geometry3d.Vector(v.X, v.Y, v.Z);
            // A plane is inserted when its uuid is not found in the lookup; otherwise the existing
            // plane is updated in place.
            if (!op.controlObjects.Planes.ContainsKey(uuid))
            {
                ControlPlane cc = new ControlPlane();
                cc.Plane = teklaPlane;
                cc.Identifier = new Tekla.Structures.Identifier(uuid);
                cc.IsMagnetic = IsMagnetic;
                cc.Insert();
                // The GUID user property is set only on insert, as the uuid string, once the
                // plane exists in the model.
                cc.SetUserProperty("GUID", s);
            }
            else
            {
                ControlPlane cc = op.controlObjects.Planes[uuid];
                cc.Plane = teklaPlane;
                // An empty name keeps the current identifier on update.
                if (!string.IsNullOrEmpty(name))
                    cc.Identifier = new Tekla.Structures.Identifier(name);
                cc.IsMagnetic = IsMagnetic;
                cc.Modify();
            }
            return true;
        }
    }
}
