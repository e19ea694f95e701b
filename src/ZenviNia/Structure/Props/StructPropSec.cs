using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using ZenviNia.Geometry;
using ZenviNia.Ifc;

namespace ZenviNia.Structure.Props
{
    /// <summary>
    /// A section of the model: profile and material names, the catalogue shape when the profile
    /// is known, and the reference line its parts keep.
    /// </summary>
    public class StructPropSec
    {
        internal int mGuid = 0;
        internal string mName = "";
        internal string mMaterialName = "";
        internal string mClass = "";
        internal string mMaterialLink = "";
        internal TEKLA.TEKLABeam.TeklaType mType = TEKLA.TEKLABeam.TeklaType.BEAM;
        internal StructBaseProperties mShape = null;
        internal IfcBeamType mElement = null;
        private IfcCardinalPointReference mRefLine = IfcCardinalPointReference.MID;
        private bool mRefLineSet = false;

        internal StructPropSec(string name, string material)
        {
            mName = name;
            mMaterialName = material;
            mShape = StructureModel.mCatalogue.findSection(name);
        }

        internal bool mHasReferenceLine { get { return mRefLineSet; } }
        // Setting the reference line fixes it for every later part of this section.
        internal IfcCardinalPointReference mReferenceLine
        {
            get { return mRefLine; }
            set { mRefLine = value; mRefLineSet = true; }
        }

        internal double getWidth()
        {
            return mShape == null ? 0 : mShape.mWidth;
        }
        internal double getDepth()
        {
            return mShape == null ? 0 : mShape.mDepth;
        }

        internal void setSectionFromDB(DatabaseIfc db, Dictionary<string, IfcMaterial> materials, List<int> genData)
        {
            IfcMaterial material;
            if (!materials.TryGetValue(mMaterialName, out material))
                materials[mMaterialName] = material = new IfcMaterial(db, mMaterialName);
            IfcProfileDef profile = mShape != null ? mShape.createIfcProfile(db, mName, db.ScaleSI, genData) : new IfcProfileDef(db, mName);
            mElement = new IfcBeamType(mName, new IfcMaterialProfile(mName, material, profile), IfcBeamTypeEnum.BEAM);
        }

        /// <summary>
        /// The solid of a straight member, added to the document in CAD units; an existing object
        /// given by id is replaced.
        /// </summary>
        internal Guid getExtrusion(Line axis, Point3d orientPoint, double rotation, Guid replace, ObjectAttributes attributes, IfcCardinalPointReference cardinal)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Brep b = getSweep(new LineCurve(axis), orientPoint, rotation, doc.ModelAbsoluteTolerance * GGRhino.GGRhino.mScaleFromCAD, cardinal, true);
            if (b == null)
                return Guid.Empty;
            b.Transform(GGRhino.GGRhino.mXformToCAD);
            if (replace != Guid.Empty)
                doc.Objects.Delete(replace, true);
            return doc.Objects.AddBrep(b, attributes);
        }

        /// <summary>
        /// The section swept along the axis: the orient point gives the section's up direction
        /// (its depth) at the start, turned by rotation about the axis, and the cardinal point is
        /// the point of the section on the axis. Null without a catalogue shape.
        /// </summary>
        internal Brep getSweep(Curve axis, Point3d orientPoint, double rotation, double tolerance, IfcCardinalPointReference cardinal, bool cap)
        {
            if (mShape == null || axis == null)
                return null;
            List<Plane> frames = sectionFrames(axis, orientPoint - axis.PointAtStart, rotation, tolerance);
            if (frames == null)
                return null;
            List<Polyline> loops = mShape.getOutlines(cardinalOffset(cardinal));
            List<Brep> faces = new List<Brep>();
            foreach (Polyline loop in loops)
            {
                for (int f = 1; f < frames.Count; f++)
                {
                    for (int i = 1; i < loop.Count; i++)
                    {
                        Brep face = Brep.CreateFromCornerPoints(frames[f - 1].PointAt(loop[i - 1].X, loop[i - 1].Y), frames[f - 1].PointAt(loop[i].X, loop[i].Y),
                            frames[f].PointAt(loop[i].X, loop[i].Y), frames[f].PointAt(loop[i - 1].X, loop[i - 1].Y), tolerance);
                        if (face != null)
                            faces.Add(face);
                    }
                }
            }
            if (cap)
            {
                foreach (Plane end in new Plane[] { frames[0], frames[frames.Count - 1] })
                {
                    Brep[] caps = BrepBuilder.CreatePlanarBreps(loops.ConvertAll(l => new Polyline(l.Select(p => end.PointAt(p.X, p.Y)))), tolerance);
                    if (caps != null)
                        faces.AddRange(caps);
                }
            }
            if (faces.Count == 0)
                return null;
            Brep[] joined = Brep.JoinBreps(faces, tolerance);
            return joined != null && joined.Length == 1 ? joined[0] : Brep.MergeBreps(faces, tolerance);
        }

        // Offset that moves the section so that its cardinal point sits on the axis.
        private Vector3d cardinalOffset(IfcCardinalPointReference cardinal)
        {
            string c = cardinal.ToString();
            double dx = c.EndsWith("LEFT") ? 1 : (c.EndsWith("RIGHT") ? -1 : 0);
            double dy = c.StartsWith("BOT") ? 1 : (c.StartsWith("TOP") ? -1 : 0);
            return new Vector3d(dx * getWidth() / 2, dy * getDepth() / 2, 0);
        }

        // Section planes along the axis: X across the width, Y up the depth, normal along the axis.
        private static List<Plane> sectionFrames(Curve axis, Vector3d up, double rotation, double tolerance)
        {
            double[] ts = axis.IsLinear(tolerance) ? new double[] { axis.Domain.Min, axis.Domain.Max } : axis.DivideByCount(16, true);
            if (ts == null)
                return null;
            Vector3d tangent = axis.TangentAt(ts[0]);
            if (!up.IsValid || up.IsZero || up.IsParallelTo(tangent) != 0)
                up = tangent.IsParallelTo(Vector3d.ZAxis) == 0 ? Vector3d.ZAxis : Vector3d.XAxis;
            List<Plane> frames = new List<Plane>(ts.Length);
            foreach (double t in ts)
            {
                Vector3d z = axis.TangentAt(t);
                z.Unitize();
                Vector3d y = up - (up * z) * z;
                y.Unitize();
                y = Math.Cos(rotation) * y + Math.Sin(rotation) * Vector3d.CrossProduct(z, y);
                frames.Add(new Plane(axis.PointAt(t), Vector3d.CrossProduct(y, z), y));
                up = y;
            }
            return frames;
        }
    }
}
