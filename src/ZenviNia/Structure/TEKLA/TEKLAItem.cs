/*
 * Turns a Rhino plane into a Tekla Brep part. CreatePart switches the model's work plane to one
 * built from Location, inserts a fixed-length part in that local frame, and applies attributes,
 * user properties and phase. It then returns the work plane to global. The work plane is
 * model-wide state, so each step depends on the one set before it.
 */
using System;

using Tekla.Structures.Model;
using Tekla.Structures.Geometry3d;

using Rhino.Geometry;

using ZenviNia.Ifc;
using ZenviNia.Structure;

namespace ZenviNia.Structure.TEKLA
{
    public class TEKLAItem : TEKLAPart
    {
        internal Rhino.Geometry.Plane Location = Rhino.Geometry.Plane.WorldXY; 
        public TEKLAItem() : base() { }
        public TEKLAItem(Guid id, string name, string shapeName, string material, Rhino.Geometry.Plane location) : base()
        {
            this.name = name;
            // The shape name is stored upper-cased, so "abc" becomes "ABC".
            this.shapeName = shapeName.ToUpper();
            this.uuid = id;
            this.material = material;
            this.Location = location;
        }
        internal override Part CreatePart(GenerateOptions options)
        {
            Tekla.Structures.Model.Brep brep = new Tekla.Structures.Model.Brep();
            if (!options.model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TransformationPlane()))
                ggBasic.printMessage("An error exists with the current transformation plane");

            // Origin and axes are scaled by 1000 before being passed to Tekla, so an origin of
            // (1.2, 0, 0.5) becomes the point (1200, 0, 500).
            Point3d p = 1000.0 * this.Location.Origin;
            Tekla.Structures.Geometry3d.Point p1 = new Tekla.Structures.Geometry3d.Point(p.X, p.Y, p.Z);
            Vector3d vec1 = this.Location.XAxis * 1000;
            Vector3d vec2 = this.Location.YAxis * 1000;
            Tekla.Structures.Geometry3d.Vector ktVec1 = new Tekla.Structures.Geometry3d.Vector(vec1.X, vec1.Y, vec1.Z);
            Tekla.Structures.Geometry3d.Vector ktVec2 = new Tekla.Structures.Geometry3d.Vector(vec2.X, vec2.Y, vec2.Z);
            if (!options.model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TransformationPlane(p1, ktVec1, ktVec2)))
                ggBasic.printMessage("An error exists with the current transformation plane");
            // These points are local to the plane just set, so the part runs 1000 units along
            // Location's X axis, starting at its origin.
            brep.StartPoint = new Tekla.Structures.Geometry3d.Point(0,0,0);
            brep.EndPoint = new Tekla.Structures.Geometry3d.Point(1000, 0, 0);
            this.setPartAttributes(brep);
            brep.Insert();
            this.setUserProperties(brep, options);
            this.setPhase(brep, options);
            // A failed plane change only prints a message, and the part is still inserted and
            // returned; this final reset keeps the local frame from staying current in the model
            // after the call.
            if (!options.model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TransformationPlane()))
                ggBasic.printMessage("An error exists with the current transformation plane");
            return brep;
        }
        
        public override string ToString()
        {
            return this.shapeName + ": " + this.name + ": " + this.material;
        }
    }
}
