/*
 * Models a building storey as a horizontal plane at a given elevation, with its id and name set
 * through the StructObj constructor, which also rewrites parts of the name.
 */
using Rhino.Geometry;
using Rhino.DocObjects;

using Tekla.Structures.Model;
using Plane = Rhino.Geometry.Plane;

using ZenviNia.GGRhino;
using ZenviNia.Ifc;

namespace ZenviNia.Structure
{
    public class BuildingStory 
        : StructObj
    {
        public double mElevation;
        public Plane mPlane = new Plane();
        public Plane getPlane()
        {
            // Returns a new plane whose origin is multiplied by the CAD scale; the axes are copied
            // unscaled and mPlane itself is left unchanged.
            return new Plane(mPlane.Origin * GGRhino.GGRhino.mScaleToCAD, mPlane.XAxis, mPlane.YAxis);
        }

        public BuildingStory()
        {
        }
        internal BuildingStory(int iD, string name, double zElevation) : base(iD, name)
        {
            // NaN elevation is stored as 0, and the plane goes through the stored elevation.
            mElevation = (double.IsNaN(zElevation) ? 0 : zElevation);
            mPlane = new Plane(new Point3d(0, 0, mElevation), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        }
    }
}
