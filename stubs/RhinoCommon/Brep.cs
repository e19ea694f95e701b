// Stand-in for RhinoCommon (Rhino.Geometry): boundary representations of planar faces with loops, trims, shared edges and vertices, written for ZenviNia's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        internal Plane mFrame;
        internal Interval mU, mV;
        internal virtual Surface Underlying => this;
        public bool IsCylinder(double tolerance) => false;
        public bool IsPlanar(double tolerance) => Underlying.mFrame.IsValid;
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Underlying.mFrame;
            return plane.IsValid;
        }
        public bool TryGetTorus(out Torus torus, double tolerance)
        {
            torus = Torus.Unset;
            return false;
        }
        public NurbsSurface ToNurbsSurface()
        {
            Surface s = Underlying;
            return new NurbsSurface(s.mFrame, s.mU, s.mV);
        }
        public int Degree(int direction) => 1;
        public Interval Domain(int direction) => direction == 0 ? Underlying.mU : Underlying.mV;
        public Curve IsoCurve(int direction, double constantParameter)
        {
            Interval d = Domain(direction == 0 ? 0 : 1);
            Point3d a = direction == 0 ? PointAt(d.T0, constantParameter) : PointAt(constantParameter, d.T0);
            Point3d b = direction == 0 ? PointAt(d.T1, constantParameter) : PointAt(constantParameter, d.T1);
            return new LineCurve(new Line(a, b), d);
        }
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Point3d local;
            bool done = Underlying.mFrame.RemapToPlaneSpace(testPoint, out local);
            u = local.X;
            v = local.Y;
            return done;
        }
        public Point3d PointAt(double u, double v) => Underlying.mFrame.PointAt(u, v);
        public virtual Brep ToBrep()
        {
            Polyline pl = new Polyline { PointAt(mU.T0, mV.T0), PointAt(mU.T1, mV.T0), PointAt(mU.T1, mV.T1), PointAt(mU.T0, mV.T1) };
            Brep.FaceDef def = Brep.PlanarFace(new List<List<Curve>> { Brep.LoopOf(pl) }, 1e-9);
            return def == null ? null : Brep.Build(new[] { def }, 1e-9);
        }
        public override BoundingBox GetBoundingBox(Plane plane)
        {
            BoundingBox box = BoundingBox.Empty;
            Surface s = Underlying;
            foreach (double u in new[] { s.mU.T0, s.mU.T1 })
            {
                foreach (double v in new[] { s.mV.T0, s.mV.T1 })
                    AddToBox(ref box, plane, PointAt(u, v));
            }
            return box;
        }
        public override bool Transform(Transform xform)
        {
            double s = xform.Apply(mFrame.XAxis).Length;
            mFrame = mFrame.Transformed(xform);
            mU = new Interval(mU.T0 * s, mU.T1 * s);
            mV = new Interval(mV.T0 * s, mV.T1 * s);
            return true;
        }
    }

    public class NurbsSurface : Surface
    {
        internal NurbsSurface(Plane frame, Interval u, Interval v)
        {
            mFrame = frame;
            mU = u;
            mV = v;
        }
    }

    public class RevSurface : Surface
    {
        private RevSurface() { }
    }

    public partial class Brep : GeometryBase
    {
        internal List<BrepVertex> mVertices = new List<BrepVertex>();
        internal List<BrepEdge> mEdges = new List<BrepEdge>();
        internal List<BrepFace> mFaces = new List<BrepFace>();
        internal List<BrepLoop> mLoops = new List<BrepLoop>();
        internal List<BrepTrim> mTrims = new List<BrepTrim>();
        internal List<Surface> mSurfaces = new List<Surface>();
        internal double mTolerance;
        private Dictionary<long, List<BrepVertex>> mGrid;

        internal sealed class FaceDef
        {
            internal Plane Frame;
            internal bool Reversed;
            internal List<List<Curve>> Loops;
        }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        public BrepVertexList Vertices => new BrepVertexList(this);
        public BrepCurveList Curves3D => new BrepCurveList(this);
        public BrepSurfaceList Surfaces => new BrepSurfaceList(this);
        public bool IsSolid => mFaces.Count > 0 && mEdges.All(e => e.mTrims.Count == 2);
        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid)
                    return BrepSolidOrientation.None;
                double volume = SignedVolume();
                return volume > 0 ? BrepSolidOrientation.Outward : volume < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown;
            }
        }
        public override bool IsValid
        {
            get
            {
                if (mFaces.Count == 0 || mEdges.Any(e => !e.mCurve.IsValid) || mFaces.Any(f => !f.Frame.IsValid))
                    return false;
                foreach (BrepLoop loop in mLoops)
                {
                    int n = loop.mTrims.Count;
                    if (n == 0)
                        return false;
                    for (int i = 0; i < n; i++)
                    {
                        if (loop.mTrims[i].EndVertex != loop.mTrims[(i + 1) % n].StartVertex)
                            return false;
                    }
                }
                return true;
            }
        }
        public void Flip()
        {
            foreach (BrepFace f in mFaces)
                f.mReversed = !f.mReversed;
        }
        public Point3d[] DuplicateVertices() => mVertices.Select(v => v.mLocation).ToArray();
        public Brep DuplicateBrep() => Build(mFaces.Select(f => f.Definition()), mTolerance);
        public override bool Transform(Transform xform)
        {
            foreach (BrepVertex v in mVertices)
                v.mLocation = xform.Apply(v.mLocation);
            foreach (BrepEdge e in mEdges)
            {
                e.mCurve.Transform(xform);
                e.mDomain = e.mCurve.mDomain;
            }
            foreach (Surface s in mSurfaces)
                s.Transform(xform);
            if (xform.Determinant < 0)
                Flip();
            mGrid = null;
            return true;
        }
        public override BoundingBox GetBoundingBox(Plane plane)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (BrepEdge e in mEdges)
                box.Union(e.mCurve.GetBoundingBox(plane));
            foreach (BrepVertex v in mVertices)
                AddToBox(ref box, plane, v.mLocation);
            return box;
        }
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance) => FromCorners(new Polyline { corner1, corner2, corner3 }, tolerance);
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance) => FromCorners(new Polyline { corner1, corner2, corner3, corner4 }, tolerance);
        private static Brep FromCorners(Polyline corners, double tolerance)
        {
            for (int i = 0; i < corners.Count; i++)
            {
                if (corners[i].DistanceTo(corners[(i + 1) % corners.Count]) <= tolerance)
                    return null;
            }
            FaceDef def = PlanarFace(new List<List<Curve>> { LoopOf(corners) }, tolerance);
            return def == null ? null : Build(new[] { def }, tolerance);
        }
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            List<FaceDef> defs = new List<FaceDef>();
            List<int> source = new List<int>();
            int index = 0;
            foreach (Brep b in brepsToJoin)
            {
                if (b == null)
                    continue;
                foreach (BrepFace f in b.mFaces)
                {
                    defs.Add(f.Definition());
                    source.Add(index);
                }
                index++;
            }
            Brep all = Build(defs, tolerance);
            int[] parent = Enumerable.Range(0, defs.Count).ToArray();
            Func<int, int> root = null;
            root = i => parent[i] == i ? i : (parent[i] = root(parent[i]));
            for (int i = 1; i < defs.Count; i++)
            {
                if (source[i] == source[i - 1])
                    parent[root(i)] = root(i - 1);
            }
            foreach (BrepEdge e in all.mEdges)
            {
                for (int k = 1; k < e.mTrims.Count; k++)
                    parent[root(e.mTrims[k].mLoop.mFace.mIndex)] = root(e.mTrims[0].mLoop.mFace.mIndex);
            }
            List<Brep> result = new List<Brep>();
            foreach (IGrouping<int, int> group in Enumerable.Range(0, defs.Count).GroupBy(i => root(i)))
            {
                Brep joined = Build(group.Select(i => defs[i]), tolerance);
                joined.OrientFaces();
                result.Add(joined);
            }
            return result.ToArray();
        }
        public static Brep MergeBreps(IEnumerable<Brep> brepsToMerge, double tolerance)
        {
            List<FaceDef> defs = brepsToMerge.Where(b => b != null).SelectMany(b => b.mFaces.Select(f => f.Definition())).ToList();
            return defs.Count == 0 ? null : Build(defs, tolerance);
        }

        internal static List<Curve> LoopOf(Polyline corners)
        {
            List<Curve> loop = new List<Curve>();
            for (int i = 0; i < corners.Count; i++)
                loop.Add(new LineCurve(corners[i], corners[(i + 1) % corners.Count]));
            return loop;
        }
        internal static List<Point3d> LoopPoints(IEnumerable<Curve> loop)
        {
            List<Point3d> pts = new List<Point3d>();
            foreach (Curve c in loop)
            {
                List<Point3d> s = c.SamplePoints();
                pts.AddRange(s.Take(s.Count - 1));
            }
            return pts;
        }
        internal static FaceDef PlanarFace(List<List<Curve>> loops, double tolerance)
        {
            List<Point3d> outer = LoopPoints(loops[0]);
            Vector3d z = Plane.NewellNormal(outer).Unit();
            if (z.IsZero)
                return null;
            Point3d origin = outer[0];
            Vector3d x = outer.Select(p => p - origin).OrderByDescending(v => v.Length).First();
            Plane frame = new Plane(origin, x - (x * z) * z, Vector3d.CrossProduct(z, x));
            List<List<Curve>> oriented = new List<List<Curve>>();
            for (int i = 0; i < loops.Count; i++)
            {
                List<Curve> loop = loops[i].Where(c => c.GetLength() > tolerance || loops[i].Count == 1).Select(c => c.DuplicateCurve()).ToList();
                List<Point3d> pts = LoopPoints(loop);
                if (loop.Count == 0 || pts.Any(p => Math.Abs(frame.DistanceTo(p)) > tolerance))
                    return null;
                if (i > 0 && Plane.NewellNormal(pts) * z > 0)
                {
                    loop.Reverse();
                    foreach (Curve c in loop)
                        c.Reverse();
                }
                oriented.Add(loop);
            }
            return new FaceDef { Frame = frame, Loops = oriented };
        }
        internal static Brep Build(IEnumerable<FaceDef> faces, double tolerance)
        {
            Brep b = new Brep { mTolerance = tolerance };
            foreach (FaceDef def in faces)
                b.AddFace(def);
            return b;
        }
        private void AddFace(FaceDef def)
        {
            BrepFace face = new BrepFace(this, mFaces.Count, mSurfaces.Count, def.Reversed);
            mSurfaces.Add(new NurbsSurface(def.Frame, new Interval(), new Interval()));
            mFaces.Add(face);
            for (int li = 0; li < def.Loops.Count; li++)
            {
                BrepLoop loop = new BrepLoop(this, mLoops.Count, face, li == 0 ? BrepLoopType.Outer : BrepLoopType.Inner);
                mLoops.Add(loop);
                face.mLoops.Add(loop);
                foreach (Curve c in def.Loops[li])
                {
                    BrepVertex a = Vertex(c.PointAtStart), b = Vertex(c.PointAtEnd);
                    bool reversed;
                    BrepEdge edge = FindEdge(a, b, c, out reversed);
                    if (edge == null)
                    {
                        edge = new BrepEdge(this, mEdges.Count, c.DuplicateCurve(), a, b);
                        mEdges.Add(edge);
                        a.mEdges.Add(edge);
                        if (b != a)
                            b.mEdges.Add(edge);
                    }
                    BrepTrim trim = new BrepTrim(this, mTrims.Count, loop, edge, reversed);
                    mTrims.Add(trim);
                    loop.mTrims.Add(trim);
                    edge.mTrims.Add(trim);
                }
            }
            FitSurface(face);
        }
        internal void FitSurface(BrepFace face)
        {
            Surface s = mSurfaces[face.mSurfaceIndex];
            BoundingBox box = BoundingBox.Empty;
            foreach (BrepLoop loop in face.mLoops)
                box.Union(loop.GetBoundingBox(s.mFrame));
            s.mU = new Interval(box.Min.X, box.Max.X);
            s.mV = new Interval(box.Min.Y, box.Max.Y);
        }
        private BrepEdge FindEdge(BrepVertex a, BrepVertex b, Curve c, out bool reversed)
        {
            reversed = false;
            Point3d mid = c.PointAtNormalizedLength(0.5);
            foreach (BrepEdge e in a.mEdges)
            {
                bool same = e.mStart == a && e.mEnd == b, opposite = e.mStart == b && e.mEnd == a;
                if ((same || opposite) && e.mCurve.PointAtNormalizedLength(0.5).DistanceTo(mid) <= Math.Max(2 * mTolerance, 1e-9))
                {
                    reversed = a == b ? e.mCurve.TangentAtStart * c.TangentAtStart < 0 : !same;
                    return e;
                }
            }
            return null;
        }
        internal BrepVertex Vertex(Point3d p)
        {
            double tol = Math.Max(mTolerance, 1e-12), cell = 2 * tol;
            if (mGrid == null)
            {
                mGrid = new Dictionary<long, List<BrepVertex>>();
                foreach (BrepVertex v in mVertices)
                    GridAdd(v, cell);
            }
            long cx = (long)Math.Floor(p.X / cell), cy = (long)Math.Floor(p.Y / cell), cz = (long)Math.Floor(p.Z / cell);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        List<BrepVertex> list;
                        if (!mGrid.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out list))
                            continue;
                        foreach (BrepVertex v in list)
                        {
                            if (v.mLocation.DistanceTo(p) <= tol)
                                return v;
                        }
                    }
                }
            }
            BrepVertex vertex = new BrepVertex(mVertices.Count, p);
            mVertices.Add(vertex);
            GridAdd(vertex, cell);
            return vertex;
        }
        private void GridAdd(BrepVertex v, double cell)
        {
            long key = Key((long)Math.Floor(v.mLocation.X / cell), (long)Math.Floor(v.mLocation.Y / cell), (long)Math.Floor(v.mLocation.Z / cell));
            List<BrepVertex> list;
            if (!mGrid.TryGetValue(key, out list))
                mGrid[key] = list = new List<BrepVertex>();
            list.Add(v);
        }
        private static long Key(long x, long y, long z) => (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L);
        internal double SignedVolume()
        {
            double volume = 0;
            foreach (BrepFace f in mFaces)
            {
                Plane frame = f.Frame;
                double area = f.mLoops.Sum(l => Plane.NewellNormal(LoopPoints(l.mTrims.Select(t => t.OrientedCurve()))) * frame.ZAxis);
                volume += (f.mReversed ? -1 : 1) * (frame.ZAxis * frame.Origin.AsVector) * area / 3;
            }
            return volume;
        }
        internal void OrientFaces()
        {
            bool[] seen = new bool[mFaces.Count];
            for (int start = 0; start < mFaces.Count; start++)
            {
                if (seen[start])
                    continue;
                seen[start] = true;
                Queue<BrepFace> queue = new Queue<BrepFace>();
                queue.Enqueue(mFaces[start]);
                while (queue.Count > 0)
                {
                    BrepFace f = queue.Dequeue();
                    foreach (BrepTrim t in f.mLoops.SelectMany(l => l.mTrims))
                    {
                        if (t.mEdge.mTrims.Count != 2)
                            continue;
                        BrepTrim other = t.mEdge.mTrims[0] == t ? t.mEdge.mTrims[1] : t.mEdge.mTrims[0];
                        BrepFace g = other.mLoop.mFace;
                        if (seen[g.mIndex])
                            continue;
                        if ((t.mReversed ^ f.mReversed) == (other.mReversed ^ g.mReversed))
                            g.mReversed = !g.mReversed;
                        seen[g.mIndex] = true;
                        queue.Enqueue(g);
                    }
                }
            }
        }
    }

    public class BrepFace : Surface
    {
        internal Brep mBrep;
        internal int mIndex, mSurfaceIndex;
        internal bool mReversed;
        internal List<BrepLoop> mLoops = new List<BrepLoop>();
        internal BrepFace(Brep brep, int index, int surfaceIndex, bool reversed)
        {
            mBrep = brep;
            mIndex = index;
            mSurfaceIndex = surfaceIndex;
            mReversed = reversed;
        }
        internal override Surface Underlying => mBrep.mSurfaces[mSurfaceIndex];
        internal Plane Frame => Underlying.mFrame;
        public Brep Brep => mBrep;
        public int FaceIndex => mIndex;
        public int SurfaceIndex => mSurfaceIndex;
        public bool OrientationIsReversed => mReversed;
        public BrepLoop OuterLoop => mLoops.FirstOrDefault(l => l.mType == BrepLoopType.Outer);
        public BrepLoopList Loops => new BrepLoopList(mLoops);
        public int[] AdjacentEdges() => mLoops.SelectMany(l => l.mTrims).Select(t => t.mEdge.mIndex).Distinct().ToArray();
        public Brep DuplicateFace(bool duplicateMeshes) => Brep.Build(new[] { Definition() }, mBrep.mTolerance);
        public override Brep ToBrep() => DuplicateFace(false);
        public override bool Transform(Transform xform) => false;
        public override BoundingBox GetBoundingBox(Plane plane)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (BrepLoop loop in mLoops)
                box.Union(loop.GetBoundingBox(plane));
            return box;
        }
        internal Brep.FaceDef Definition() => new Brep.FaceDef { Frame = Frame, Reversed = mReversed, Loops = mLoops.Select(l => l.mTrims.Select(t => t.OrientedCurve()).ToList()).ToList() };
    }

    public class BrepEdge : Curve
    {
        internal Brep mBrep;
        internal int mIndex;
        internal Curve mCurve;
        internal BrepVertex mStart, mEnd;
        internal List<BrepTrim> mTrims = new List<BrepTrim>();
        internal BrepEdge(Brep brep, int index, Curve curve, BrepVertex start, BrepVertex end)
        {
            mBrep = brep;
            mIndex = index;
            mCurve = curve;
            mStart = start;
            mEnd = end;
            mDomain = curve.mDomain;
        }
        public int EdgeIndex => mIndex;
        public double Tolerance => 0.0;
        public BrepVertex StartVertex => mStart;
        public BrepVertex EndVertex => mEnd;
        public int[] AdjacentFaces() => mTrims.Select(t => t.mLoop.mFace.mIndex).ToArray();
        public override bool IsValid => mCurve.IsValid;
        public override bool IsClosed => mCurve.IsClosed;
        internal override void SetDomain(Interval domain)
        {
            mCurve.SetDomain(domain);
            mDomain = domain;
        }
        internal override List<Curve> Pieces() => mCurve.Pieces();
        public override Curve DuplicateCurve() => mCurve.DuplicateCurve();
        public override Point3d PointAt(double t) => mCurve.PointAt(t);
        public override Vector3d TangentAt(double t) => mCurve.TangentAt(t);
        public override double GetLength() => mCurve.GetLength();
        public override Curve Trim(double t0, double t1) => mCurve.Trim(t0, t1);
        public override Curve Extend(CurveEnd side, double length, CurveExtensionStyle style) => mCurve.Extend(side, length, style);
    }

    public class BrepLoop : GeometryBase
    {
        internal Brep mBrep;
        internal int mIndex;
        internal BrepFace mFace;
        internal BrepLoopType mType;
        internal List<BrepTrim> mTrims = new List<BrepTrim>();
        internal BrepLoop(Brep brep, int index, BrepFace face, BrepLoopType type)
        {
            mBrep = brep;
            mIndex = index;
            mFace = face;
            mType = type;
        }
        public BrepTrimList Trims => new BrepTrimList(mTrims);
        public int LoopIndex => mIndex;
        public BrepLoopType LoopType => mType;
        public BrepFace Face => mFace;
        public Brep Brep => mBrep;
        public override BoundingBox GetBoundingBox(Plane plane)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (BrepTrim t in mTrims)
                box.Union(t.mEdge.mCurve.GetBoundingBox(plane));
            return box;
        }
    }

    public class BrepTrim : GeometryBase
    {
        internal Brep mBrep;
        internal int mIndex;
        internal BrepLoop mLoop;
        internal BrepEdge mEdge;
        internal bool mReversed;
        internal BrepTrim(Brep brep, int index, BrepLoop loop, BrepEdge edge, bool reversed)
        {
            mBrep = brep;
            mIndex = index;
            mLoop = loop;
            mEdge = edge;
            mReversed = reversed;
        }
        public BrepEdge Edge => mEdge;
        public BrepLoop Loop => mLoop;
        public bool IsReversed() => mReversed;
        public BrepTrimType TrimType
        {
            get
            {
                if (mEdge.mTrims.Count == 1)
                    return BrepTrimType.Boundary;
                return mEdge.mTrims.All(t => t.mLoop.mFace == mLoop.mFace) ? BrepTrimType.Seam : BrepTrimType.Mated;
            }
        }
        internal BrepVertex StartVertex => mReversed ? mEdge.mEnd : mEdge.mStart;
        internal BrepVertex EndVertex => mReversed ? mEdge.mStart : mEdge.mEnd;
        internal Curve OrientedCurve()
        {
            Curve c = mEdge.mCurve.DuplicateCurve();
            if (mReversed)
                c.Reverse();
            return c;
        }
        public override BoundingBox GetBoundingBox(Plane plane) => mEdge.mCurve.GetBoundingBox(plane);
    }

    public class BrepVertex
    {
        internal int mIndex;
        internal Point3d mLocation;
        internal List<BrepEdge> mEdges = new List<BrepEdge>();
        internal BrepVertex(int index, Point3d location)
        {
            mIndex = index;
            mLocation = location;
        }
        public int VertexIndex => mIndex;
        public Point3d Location => mLocation;
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep mBrep;
        internal BrepFaceList(Brep brep) => mBrep = brep;
        public int Count => mBrep.mFaces.Count;
        public BrepFace this[int index] => mBrep.mFaces[index];
        public IEnumerator<BrepFace> GetEnumerator() => mBrep.mFaces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool ShrinkFaces()
        {
            foreach (BrepFace f in mBrep.mFaces)
                mBrep.FitSurface(f);
            return true;
        }
        public bool SplitKinkyFaces() => mBrep.mFaces.All(f => f.IsPlanar(mBrep.mTolerance));
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly Brep mBrep;
        internal BrepEdgeList(Brep brep) => mBrep = brep;
        public int Count => mBrep.mEdges.Count;
        public BrepEdge this[int index] => mBrep.mEdges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => mBrep.mEdges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int SplitEdgeAtParameters(int edgeIndex, IEnumerable<double> edgeParameters)
        {
            BrepEdge e = mBrep.mEdges[edgeIndex];
            List<double> cuts = edgeParameters.Where(t => t > e.mDomain.T0 && t < e.mDomain.T1).Distinct().OrderBy(t => t).ToList();
            if (cuts.Count == 0)
                return 0;
            cuts.Insert(0, e.mDomain.T0);
            cuts.Add(e.mDomain.T1);
            List<Curve> parts = new List<Curve>();
            for (int i = 0; i + 1 < cuts.Count; i++)
                parts.Add(e.mCurve.Trim(cuts[i], cuts[i + 1]));
            if (parts.Any(p => p == null))
                return 0;
            BrepVertex last = e.mEnd, previous = e.mStart;
            if (last != previous)
                last.mEdges.Remove(e);
            List<BrepEdge> edges = new List<BrepEdge>();
            for (int i = 0; i < parts.Count; i++)
            {
                BrepVertex end = i == parts.Count - 1 ? last : mBrep.Vertex(parts[i].PointAtEnd);
                BrepEdge piece = e;
                if (i == 0)
                {
                    e.mCurve = parts[0];
                    e.mDomain = parts[0].mDomain;
                    e.mEnd = end;
                }
                else
                {
                    piece = new BrepEdge(mBrep, mBrep.mEdges.Count, parts[i], previous, end);
                    mBrep.mEdges.Add(piece);
                    previous.mEdges.Add(piece);
                }
                if (!end.mEdges.Contains(piece))
                    end.mEdges.Add(piece);
                edges.Add(piece);
                previous = end;
            }
            foreach (BrepTrim t in e.mTrims.ToList())
            {
                List<BrepTrim> sequence = new List<BrepTrim>();
                for (int k = 0; k < edges.Count; k++)
                {
                    BrepEdge piece = edges[t.mReversed ? edges.Count - 1 - k : k];
                    BrepTrim trim = t;
                    if (piece != e)
                    {
                        trim = new BrepTrim(mBrep, mBrep.mTrims.Count, t.mLoop, piece, t.mReversed);
                        mBrep.mTrims.Add(trim);
                        piece.mTrims.Add(trim);
                    }
                    sequence.Add(trim);
                }
                int position = t.mLoop.mTrims.IndexOf(t);
                t.mLoop.mTrims.RemoveAt(position);
                t.mLoop.mTrims.InsertRange(position, sequence);
            }
            return cuts.Count - 2;
        }
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        private readonly Brep mBrep;
        internal BrepVertexList(Brep brep) => mBrep = brep;
        public int Count => mBrep.mVertices.Count;
        public BrepVertex this[int index] => mBrep.mVertices[index];
        public IEnumerator<BrepVertex> GetEnumerator() => mBrep.mVertices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        private readonly List<BrepLoop> mLoops;
        internal BrepLoopList(List<BrepLoop> loops) => mLoops = loops;
        public int Count => mLoops.Count;
        public BrepLoop this[int index] => mLoops[index];
        public IEnumerator<BrepLoop> GetEnumerator() => mLoops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepTrimList : IEnumerable<BrepTrim>
    {
        private readonly List<BrepTrim> mTrims;
        internal BrepTrimList(List<BrepTrim> trims) => mTrims = trims;
        public int Count => mTrims.Count;
        public BrepTrim this[int index] => mTrims[index];
        public IEnumerator<BrepTrim> GetEnumerator() => mTrims.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepCurveList
    {
        private readonly Brep mBrep;
        internal BrepCurveList(Brep brep) => mBrep = brep;
        public int Count => mBrep.mEdges.Count;
        public Curve this[int index] => mBrep.mEdges[index].mCurve;
    }

    public class BrepSurfaceList
    {
        private readonly Brep mBrep;
        internal BrepSurfaceList(Brep brep) => mBrep = brep;
        public int Count => mBrep.mSurfaces.Count;
        public Surface this[int index] => mBrep.mSurfaces[index];
    }
}
