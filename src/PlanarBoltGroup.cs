/*
 * Turns 2D bolt offsets on a plane into a Tekla bolt group, preview sphere meshes and an IFC
 * fastener. CreateBoltGroup scales the plane origin and each offset by 1000. It then makes the
 * plane the current Tekla transformation plane and inserts a BoltXYList measured from that origin.
 * CreateSphereMeshes maps the same offsets through WorkPlane into CAD space, and
 * ExportFastenerToIfc writes them unscaled as lines in the plane's own placement.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using TSG = Tekla.Structures.Geometry3d;
using TSD = Tekla.Structures.Drawing;
using TSM = Tekla.Structures.Model;
using TSMT = Tekla.Structures.Model.Templates;
using TSMU = Tekla.Structures.Model.UI;
using TSP = Tekla.Structures.Plugins;
using System.ServiceModel;

using Rhino;
using Rhino.Geometry;

using ZenviNia;
using ZenviNia.Ifc;
using ZenviNia.Structure;
using ZenviNia.Structure.TEKLA;

internal class PlanarBoltGroup : TEKLABoltGroup
{
    /// <summary>
    /// The origin is scaled by 1000 for Tekla; the axes are used only as direction vectors.
    /// </summary>
    internal Plane WorkPlane;
    internal List<Point2d> Points = new List<Point2d>();
    public PlanarBoltGroup() : base() { }
    /// <summary>
    /// Points is stored by reference, so later changes to the caller's list change this group.
    /// </summary>
    internal PlanarBoltGroup(Plane centre, List<Point2d> points, TEKLABoltProperties prop, TEKLABoltActive active, List<TEKLAPart> members) : base(prop,active, members) { WorkPlane = centre; Points = points; }
    internal override TSM.BoltGroup CreateBoltGroup(TSM.Part connectedPart, TEKLAPart.GenerateOptions opt)
    {
        Point3d o = WorkPlane.Origin;
        // Scaling about the world origin multiplies each coordinate by 1000, e.g. origin (1.2, 0,
        // 3.5) becomes (1200, 0, 3500), matching the ×1000 offsets below.
        Transform t = Transform.Scale(Point3d.Origin, 1000);
        o.Transform(t);
        Vector3d x = WorkPlane.XAxis;
        Vector3d y = WorkPlane.YAxis;
        TSM.BoltXYList boltList = new TSM.BoltXYList();
        if (Active != null)
            Active.ApplyTo(boltList);

        ApplyToBoltGroup(boltList, connectedPart, opt);
        // The current plane is first reset to the global one; the bolt plane set next stays
        // current after this method returns.
        opt.Model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TSM.TransformationPlane());
        bool set = opt.Model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TSM.TransformationPlane(new TSG.Point(o.X, o.Y, o.Z), new TSG.Vector(x.X, x.Y, x.Z), new TSG.Vector(y.X, y.Y, y.Z)));
        if (!set)
            ggBasic.printMessage("Transform not set for boltGroup: "+ o.ToString() + " " +x.ToString() + " "+ y.ToString());
        // Both positions lie on the local x axis of the bolt plane, so the X and Y distances run
        // along WorkPlane's axes from its origin.
        boltList.FirstPosition = new TSG.Point(0, 0, 0);
        boltList.SecondPosition = new TSG.Point(100, 0, 0);
        for(int i=0;i<Points.Count;i++)
        {
            Point2d pt = Points[i];
            // Each point adds one X and one Y distance, e.g. (0.05, -0.1) adds 50 and -100.
            boltList.AddBoltDistX(pt.X * 1000);
            boltList.AddBoltDistY(pt.Y * 1000);
        }
        // Static counters on StructureModel tally successes and failures. The list is returned
        // either way, so the result doesn't show whether it was inserted.
        if (!boltList.Insert()) { ggBasic.printMessage("Failed to insert BoltGroup"); StructureModel.sCountFailedBoltGroups++; }
        else StructureModel.sCountBoltGroups++;

        if (Properties != null && Properties.TrueColor)
        {
            if (!boltList.SetUserProperty("TrueColor", "5000000"))
                ggBasic.printMessage("Failed to set boltGroup UDA" );
        }
        return boltList;
    }
    public override string ToString()
    {
        string s = "plane=" + WorkPlane.ToString();
        for (int i = 0; i < Points.Count; i++)
            s += ", pt" + Points[i].ToString();
        return s;
    }
    /// <summary>
    /// Gives one coarse 6 by 6 sphere per point, or an empty list when Properties is null.
    /// </summary>
    internal override List<Mesh> CreateSphereMeshes()
    {
        List<Mesh> meshes = new List<Mesh>();
        if (Properties != null)
        {
            // The radius is half of Diameter after scaling to CAD units.
            double r = Properties.Diameter * ZenviNia.GGRhino.GGRhino.mScaleToCAD/2;
            for (int i = 0; i < Points.Count; i++)
            {
                Point3d position = WorkPlane.PointAt(Points[i].X, Points[i].Y);
                position.Transform(ZenviNia.GGRhino.GGRhino.mXformToCAD);
                meshes.Add(Mesh.CreateFromSphere(new Sphere(position, r), 6, 6));
            }
        }
        return meshes;
    }

    internal override bool ExportFastenerToIfc(IfcProduct product, IfcElement el)
    {
        // The base export runs first; this method returns true whatever it yields.
        base.ExportFastenerToIfc(product, el);
        DatabaseIfc db = el.Database;
        List<IfcGeometricSetSelect> curves = new List<IfcGeometricSetSelect>();
        // Properties is read here without a null check, unlike in the other members, so export needs bolt
        // properties to be set.
        double z = Properties.Length;
        for (int i = 0; i < Points.Count; i++)
        {
            Point2d p = Points[i];
            // Each bolt becomes a line from the plane to height Length along its normal, drawn at its
            // 2D offset in WorkPlane, which is the placement of the fastener.
            IfcPolyline line = new IfcPolyline(db, new Line(new Point3d(p.X, p.Y, 0), new Point3d(p.X, p.Y, z)), new List<int>());
            curves.Add(line);
        }
        IfcGeometricCurveSet curveSet = new IfcGeometricCurveSet(curves);
        IfcMechanicalFastener fasten =  new IfcMechanicalFastener(product, new IfcLocalPlacement(new IfcAxis2Placement3D(db, WorkPlane)), IfcProductDefinitionShape.FromItem(curveSet, new List<int>()));
        fasten.setRelatingType(Properties.FastenerType);
        return true;
    }
}
