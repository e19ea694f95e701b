// Stand-in for RhinoCommon (Rhino.Geometry): geometry base, polyline and curves evaluated exactly for lines, arcs and polylines, written for ZenviNia's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Collections
{
    using Rhino.Geometry;

    public class Point3dList : List<Point3d>
    {
        public Point3dList() { }
        public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        /// <summary>
        /// Here any geometry that does not override IsValid reports true, while RhinoCommon checks
        /// the object itself.
        /// </summary>
        public virtual bool IsValid => true;
        /// <summary>
        /// Geometry without its own override stays unchanged and reports false in this stub,
        /// whereas RhinoCommon transforms every kind of geometry.
        /// </summary>
        public virtual bool Transform(Transform xform) => false;
        public bool Scale(double scaleFactor) => Transform(Rhino.Geometry.Transform.Scale(Point3d.Origin, scaleFactor));
        /// <summary>
        /// The accurate flag is ignored in this stub, and every call measures in world XY. In
        /// RhinoCommon the flag chooses between a tight box and a faster, looser one.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => GetBoundingBox(Plane.WorldXY);
        public abstract BoundingBox GetBoundingBox(Plane plane);
        internal static void AddToBox(ref BoundingBox box, Plane plane, Point3d point)
        {
            Point3d local;
            plane.RemapToPlaneSpace(point, out local);
            box.Union(local);
        }
    }

    public class Polyline : Point3dList
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
        public void Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++)
                this[i] = xform.Apply(this[i]);
        }
    }

    public class TextDot : GeometryBase
    {
        private Point3d mPoint;
        public TextDot(string text, Point3d location)
        {
            Text = text;
            mPoint = location;
        }
        public string Text { get; set; }
        public Point3d Point { get { return mPoint; } set { mPoint = value; } }
        public override bool Transform(Transform xform)
        {
            mPoint = xform.Apply(mPoint);
            return true;
        }
        public override BoundingBox GetBoundingBox(Plane plane)
        {
            BoundingBox box = BoundingBox.Empty;
            AddToBox(ref box, plane, mPoint);
            return box;
        }
    }

    public abstract class Curve : GeometryBase
    {
        internal Interval mDomain;
        public Interval Domain { get { return mDomain; } set { SetDomain(value); } }
        internal virtual void SetDomain(Interval domain) => mDomain = domain;
        internal abstract List<Curve> Pieces();
        public abstract Curve DuplicateCurve();
        public Point3d PointAtStart => PointAt(mDomain.T0);
        public Point3d PointAtEnd => PointAt(mDomain.T1);
        public Vector3d TangentAtStart => TangentAt(mDomain.T0);
        public Vector3d TangentAtEnd => TangentAt(mDomain.T1);
        public virtual bool IsClosed => Pieces().Count > 1 && PointAtStart.DistanceTo(PointAtEnd) <= 1e-8;
        private Curve PieceAt(double t)
        {
            List<Curve> pieces = Pieces();
            foreach (Curve piece in pieces)
            {
                if (t <= piece.mDomain.T1)
                    return piece;
            }
            return pieces[pieces.Count - 1];
        }
        public virtual Point3d PointAt(double t) => PieceAt(t).PointAt(t);
        public virtual Vector3d TangentAt(double t) => PieceAt(t).TangentAt(t);
        public virtual double GetLength() => Pieces().Sum(x => x.GetLength());
        public virtual bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = mDomain.T0;
            double best = double.MaxValue;
            foreach (Curve piece in Pieces())
            {
                double tp;
                piece.ClosestPoint(testPoint, out tp);
                double d = piece.PointAt(tp).DistanceTo(testPoint);
                if (d < best)
                {
                    best = d;
                    t = tp;
                }
            }
            return true;
        }
        /// <summary>
        /// Parameters are clamped to the domain, and t0 &gt;= t1 gives null, so this stub cannot
        /// trim across the seam of a closed curve. RhinoCommon reads t0 &gt; t1 on a closed curve
        /// as a span that wraps through the seam.
        /// </summary>
        public virtual Curve Trim(double t0, double t1)
        {
            t0 = Math.Max(t0, mDomain.T0);
            t1 = Math.Min(t1, mDomain.T1);
            if (!(t0 < t1))
                return null;
            List<Curve> parts = new List<Curve>();
            foreach (Curve piece in Pieces())
            {
                if (piece.mDomain.T1 > t0 && piece.mDomain.T0 < t1)
                {
                    Curve part = piece.Trim(Math.Max(t0, piece.mDomain.T0), Math.Min(t1, piece.mDomain.T1));
                    if (part != null)
                        parts.Add(part);
                }
            }
            if (parts.Count == 1)
                return parts[0];
            return parts.Count == 0 ? null : PolyCurve.FromSegments(parts);
        }
        public virtual Curve Extend(CurveEnd side, double length, CurveExtensionStyle style) => PolyCurve.FromSegments(Pieces().Select(x => x.DuplicateCurve())).Extend(side, length, style);
        public virtual bool SetStartPoint(Point3d point) => false;
        public virtual bool SetEndPoint(Point3d point) => false;
        public virtual bool Reverse() => false;
        public Point3d PointAtNormalizedLength(double length) => PointAt(LengthParameter(length * GetLength()));
        internal double LengthParameter(double s)
        {
            double run = 0;
            List<Curve> pieces = Pieces();
            foreach (Curve piece in pieces)
            {
                double l = piece.GetLength();
                if (s <= run + l)
                    return piece.mDomain.ParameterAt(l <= 0 ? 0 : (s - run) / l);
                run += l;
            }
            return mDomain.T1;
        }
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            double length = GetLength();
            if (segmentCount < 1 || !(length > 0))
                return null;
            List<double> ts = new List<double>();
            int last = includeEnds && !IsClosed ? segmentCount : segmentCount - 1;
            for (int i = includeEnds ? 0 : 1; i <= last; i++)
                ts.Add(i == segmentCount ? mDomain.T1 : i == 0 ? mDomain.T0 : LengthParameter(length * i / segmentCount));
            return ts.ToArray();
        }
        /// <summary>
        /// Only the joints between pieces are tested: position at 1e-8, and tangent direction for
        /// any type but C0. Curvature and tangent length are never compared, so C2 or G2 requests
        /// act as a tangent-direction check. RhinoCommon tests the continuity that was requested.
        /// </summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            List<Curve> pieces = Pieces();
            for (int i = 0; i + 1 < pieces.Count; i++)
            {
                double tj = pieces[i].mDomain.T1;
                if (tj <= t0 || tj >= t1)
                    continue;
                bool gap = pieces[i].PointAtEnd.DistanceTo(pieces[i + 1].PointAtStart) > 1e-8;
                bool kink = pieces[i].TangentAtEnd.IsParallelTo(pieces[i + 1].TangentAtStart, 1e-6) != 1;
                if (gap || (continuityType != Continuity.C0_continuous && kink))
                {
                    t = tj;
                    return true;
                }
            }
            return false;
        }
        internal List<Point3d> SamplePoints()
        {
            List<Point3d> pts = new List<Point3d>();
            foreach (Curve piece in Pieces())
            {
                int n = piece is ArcCurve ? 32 : 2;
                for (int i = 0; i <= n; i++)
                    pts.Add(piece.PointAt(piece.mDomain.ParameterAt((double)i / n)));
            }
            return pts;
        }
        public bool IsLinear(double tolerance)
        {
            if (IsClosed)
                return false;
            Line chord = new Line(PointAtStart, PointAtEnd);
            if (chord.Length <= tolerance)
                return false;
            double previous = double.MinValue, slack = tolerance / chord.Length;
            foreach (Point3d p in SamplePoints())
            {
                double s = chord.ClosestParameter(p);
                if (chord.PointAt(s).DistanceTo(p) > tolerance || s < previous - slack)
                    return false;
                previous = Math.Max(previous, s);
            }
            return true;
        }
        public bool IsArc(double tolerance)
        {
            Arc arc;
            return TryGetArc(out arc, tolerance);
        }
        public bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = Arc.Unset;
            List<Curve> pieces = Pieces();
            if (pieces.Count == 1)
            {
                ArcCurve single = pieces[0] as ArcCurve;
                if (single == null || !single.mArc.IsValid)
                    return false;
                arc = single.mArc;
                return true;
            }
            Arc candidate;
            if (IsClosed)
            {
                candidate = new Arc(PointAtStart, PointAt(mDomain.ParameterAt(1.0 / 3)), PointAt(mDomain.ParameterAt(2.0 / 3)));
                if (candidate.IsValid)
                    candidate = new Arc(candidate.Plane, candidate.Radius, new Interval(0, 2 * Math.PI));
            }
            else
                candidate = new Arc(PointAtStart, PointAt(mDomain.Mid), PointAtEnd);
            if (!candidate.IsValid)
                return false;
            foreach (Point3d p in SamplePoints())
            {
                if (Math.Abs(candidate.Plane.DistanceTo(p)) > tolerance || Math.Abs(candidate.Center.DistanceTo(p) - candidate.Radius) > tolerance)
                    return false;
            }
            arc = candidate;
            return true;
        }
        /// <summary>
        /// Spline curves made by CreateInterpolatedCurve break into line pieces, so this stub
        /// reports them as polylines of their tessellation. RhinoCommon returns false for a curve
        /// that is not made of straight segments.
        /// </summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            List<Curve> pieces = Pieces();
            if (pieces.Any(x => !(x is LineCurve)))
                return false;
            polyline = new Polyline(pieces.Select(x => x.PointAtStart));
            polyline.Add(pieces[pieces.Count - 1].PointAtEnd);
            return true;
        }
        public bool IsPlanar(double tolerance)
        {
            Plane plane;
            return TryGetPlane(out plane, tolerance);
        }
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            List<Point3d> pts = SamplePoints();
            Point3d start = pts[0];
            Vector3d normal = Vector3d.Zero;
            ArcCurve arc = Pieces().OfType<ArcCurve>().FirstOrDefault();
            if (arc != null)
                normal = arc.mArc.Plane.Normal;
            else
            {
                normal = Plane.NewellNormal(pts);
                if (normal.Length <= RhinoMath.ZeroTolerance)
                {
                    foreach (Point3d p in pts)
                    {
                        Vector3d n = Vector3d.CrossProduct(pts[pts.Count - 1] - start, p - start);
                        if (n.Length > normal.Length)
                            normal = n;
                    }
                }
            }
            Vector3d x = Vector3d.Zero;
            foreach (Point3d p in pts)
            {
                if (p.DistanceTo(start) > RhinoMath.ZeroTolerance)
                {
                    x = p - start;
                    break;
                }
            }
            if (x.IsZero)
                return false;
            if (normal.Length <= RhinoMath.ZeroTolerance)
            {
                plane = new Plane(start, x, new Plane(start, x).XAxis);
                return plane.IsValid;
            }
            Vector3d z = normal.Unit();
            plane = new Plane(start, x - (x * z) * z, Vector3d.CrossProduct(z, x));
            foreach (Point3d p in pts)
            {
                if (Math.Abs(plane.DistanceTo(p)) > tolerance)
                    return false;
            }
            return plane.IsValid;
        }
        /// <summary>
        /// All four tolerances are ignored, and the result only copies the pieces, so a spline
        /// comes back as its line tessellation. RhinoCommon fits arcs and lines within the given
        /// tolerances.
        /// </summary>
        public PolyCurve ToArcsAndLines(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            List<Curve> pieces = Pieces();
            if (pieces.Count == 0)
                return null;
            return PolyCurve.FromSegments(pieces.Select(x => x.DuplicateCurve()));
        }
        /// <summary>
        /// The result only wraps a copy of the shape, and no control points or knots are built as
        /// in RhinoCommon. Evaluation still runs on the wrapped line, arc, polyline or spline
        /// pieces.
        /// </summary>
        public NurbsCurve ToNurbsCurve()
        {
            NurbsCurve nurbs = this as NurbsCurve;
            return new NurbsCurve(nurbs != null ? nurbs.mShape.DuplicateCurve() : DuplicateCurve());
        }
        public override BoundingBox GetBoundingBox(Plane plane)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (Curve piece in Pieces())
            {
                ArcCurve arc = piece as ArcCurve;
                if (arc != null)
                    arc.AddArcToBox(ref box, plane);
                else
                {
                    AddToBox(ref box, plane, piece.PointAtStart);
                    AddToBox(ref box, plane, piece.PointAtEnd);
                }
            }
            return box;
        }
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            List<Curve> pool = inputCurves.Where(x => x != null && x.IsValid).Select(x => x.DuplicateCurve()).ToList();
            List<Curve> result = new List<Curve>();
            while (pool.Count > 0)
            {
                List<Curve> chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);
                bool grown = true;
                while (grown && pool.Count > 0)
                {
                    grown = false;
                    Point3d s = chain[0].PointAtStart, e = chain[chain.Count - 1].PointAtEnd;
                    if (chain.Count > 1 && s.DistanceTo(e) <= joinTolerance)
                        break;
                    for (int i = 0; i < pool.Count && !grown; i++)
                    {
                        Curve c = pool[i];
                        grown = true;
                        if (c.PointAtStart.DistanceTo(e) <= joinTolerance)
                            chain.Add(c);
                        else if (c.PointAtEnd.DistanceTo(e) <= joinTolerance && c.Reverse())
                            chain.Add(c);
                        else if (c.PointAtEnd.DistanceTo(s) <= joinTolerance)
                            chain.Insert(0, c);
                        else if (c.PointAtStart.DistanceTo(s) <= joinTolerance && c.Reverse())
                            chain.Insert(0, c);
                        else
                            grown = false;
                        if (grown)
                            pool.RemoveAt(i);
                    }
                }
                if (chain.Count == 1)
                {
                    result.Add(chain[0]);
                    continue;
                }
                PolyCurve joined = new PolyCurve();
                foreach (Curve c in chain)
                    joined.Append(c);
                if (joined.PointAtStart.DistanceTo(joined.PointAtEnd) <= joinTolerance)
                    joined.SetEndPoint(joined.PointAtStart);
                result.Add(joined);
            }
            return result.ToArray();
        }
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => CreateInterpolatedCurve(points, degree, CurveKnotStyle.Uniform, Vector3d.Unset, Vector3d.Unset);
        /// <summary>
        /// The knot style is ignored. Every degree of 2 or more gives the same cubic Bézier spline,
        /// with domain 0 to n-1 over the points left after near-duplicates are dropped, and a
        /// degree below 2 gives a polyline. RhinoCommon builds the requested degree with the chosen
        /// knot style.
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots, Vector3d startTangent, Vector3d endTangent)
        {
            List<Point3d> pts = new List<Point3d>();
            foreach (Point3d p in points)
            {
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance)
                    pts.Add(p);
            }
            if (pts.Count < 2)
                return null;
            if (degree < 2)
                return new NurbsCurve(new PolylineCurve(new Polyline(pts)));
            int n = pts.Count;
            Vector3d[] tangents = new Vector3d[n];
            for (int i = 0; i < n; i++)
                tangents[i] = 0.5 * (pts[Math.Min(i + 1, n - 1)] - pts[Math.Max(i - 1, 0)]) * (i == 0 || i == n - 1 ? 2 : 1);
            if (startTangent.IsValid && !startTangent.IsZero)
                tangents[0] = startTangent.Unit() * pts[0].DistanceTo(pts[1]);
            if (endTangent.IsValid && !endTangent.IsZero)
                tangents[n - 1] = endTangent.Unit() * pts[n - 2].DistanceTo(pts[n - 1]);
            List<Point3d[]> spans = new List<Point3d[]>();
            for (int i = 0; i + 1 < n; i++)
                spans.Add(new[] { pts[i], pts[i] + tangents[i] / 3, pts[i + 1] - tangents[i + 1] / 3, pts[i + 1] });
            return new NurbsCurve(new CubicSplineCurve(spans, new Interval(0, n - 1)));
        }
    }

    public class LineCurve : Curve
    {
        internal Line mLine;
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public LineCurve(Line line) : this(line, new Interval(0, line.Length)) { }
        internal LineCurve(Line line, Interval domain)
        {
            mLine = line;
            mDomain = domain;
        }
        public override bool IsValid => mLine.IsValid && mDomain.T0 < mDomain.T1;
        public override bool IsClosed => false;
        internal override List<Curve> Pieces() => new List<Curve> { this };
        public override Curve DuplicateCurve() => new LineCurve(mLine, mDomain);
        public override Point3d PointAt(double t) => mLine.PointAt(mDomain.NormalizedParameterAt(t));
        public override Vector3d TangentAt(double t) => mLine.Direction.Unit();
        public override double GetLength() => mLine.Length;
        public override bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = mDomain.ParameterAt(Math.Max(0, Math.Min(1, mLine.ClosestParameter(testPoint))));
            return true;
        }
        public override Curve Trim(double t0, double t1)
        {
            t0 = Math.Max(t0, mDomain.T0);
            t1 = Math.Min(t1, mDomain.T1);
            return t0 < t1 ? new LineCurve(new Line(PointAt(t0), PointAt(t1)), new Interval(t0, t1)) : null;
        }
        public override Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            Vector3d d = mLine.Direction.Unit() * length;
            Point3d from = side == CurveEnd.Start || side == CurveEnd.Both ? mLine.From - d : mLine.From;
            Point3d to = side == CurveEnd.End || side == CurveEnd.Both ? mLine.To + d : mLine.To;
            return new LineCurve(from, to);
        }
        public override bool SetStartPoint(Point3d point)
        {
            mLine.From = point;
            return true;
        }
        public override bool SetEndPoint(Point3d point)
        {
            mLine.To = point;
            return true;
        }
        public override bool Reverse()
        {
            mLine = new Line(mLine.To, mLine.From);
            mDomain = new Interval(-mDomain.T1, -mDomain.T0);
            return true;
        }
        public override bool Transform(Transform xform)
        {
            mLine = new Line(xform.Apply(mLine.From), xform.Apply(mLine.To));
            return true;
        }
    }

    public class ArcCurve : Curve
    {
        internal Arc mArc;
        public ArcCurve(Arc arc) : this(arc, arc.AngleDomain) { }
        internal ArcCurve(Arc arc, Interval domain)
        {
            mArc = arc;
            mDomain = domain;
        }
        public Arc Arc => mArc;
        public double Radius => mArc.Radius;
        public override bool IsValid => mArc.IsValid && mDomain.T0 < mDomain.T1;
        public override bool IsClosed => mArc.IsValid && mArc.IsCircle;
        private double AngleAt(double t) => mArc.AngleDomain.ParameterAt(mDomain.NormalizedParameterAt(t));
        internal override List<Curve> Pieces() => new List<Curve> { this };
        public override Curve DuplicateCurve() => new ArcCurve(mArc, mDomain);
        public override Point3d PointAt(double t) => mArc.PointAt(AngleAt(t));
        public override Vector3d TangentAt(double t) => mArc.TangentAt(AngleAt(t));
        public override double GetLength() => mArc.Length;
        public override bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = mDomain.ParameterAt(mArc.AngleDomain.NormalizedParameterAt(mArc.ClosestAngle(testPoint)));
            return true;
        }
        public override Curve Trim(double t0, double t1)
        {
            t0 = Math.Max(t0, mDomain.T0);
            t1 = Math.Min(t1, mDomain.T1);
            return t0 < t1 ? new ArcCurve(new Arc(mArc.Plane, mArc.Radius, new Interval(AngleAt(t0), AngleAt(t1))), new Interval(t0, t1)) : null;
        }
        public override Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            bool atStart = side == CurveEnd.Start || side == CurveEnd.Both, atEnd = side == CurveEnd.End || side == CurveEnd.Both;
            if (style == CurveExtensionStyle.Line)
            {
                PolyCurve pc = new PolyCurve();
                if (atStart)
                    pc.Append(new Line(PointAtStart - TangentAtStart * length, PointAtStart));
                pc.Append(DuplicateCurve());
                if (atEnd)
                    pc.Append(new Line(PointAtEnd, PointAtEnd + TangentAtEnd * length));
                return pc;
            }
            double delta = length / mArc.Radius, a0 = mArc.AngleDomain.T0, a1 = mArc.AngleDomain.T1;
            double room = 2 * Math.PI - (a1 - a0);
            if (atStart && atEnd)
                delta = Math.Min(delta, room / 2);
            else
                delta = Math.Min(delta, room);
            return new ArcCurve(new Arc(mArc.Plane, mArc.Radius, new Interval(atStart ? a0 - delta : a0, atEnd ? a1 + delta : a1)));
        }
        public override bool SetStartPoint(Point3d point)
        {
            Arc arc = new Arc(point, mArc.MidPoint, mArc.EndPoint);
            if (!arc.IsValid)
                return false;
            mArc = arc;
            return true;
        }
        public override bool SetEndPoint(Point3d point)
        {
            Arc arc = new Arc(mArc.StartPoint, mArc.MidPoint, point);
            if (!arc.IsValid)
                return false;
            mArc = arc;
            return true;
        }
        public override bool Reverse()
        {
            Plane p = mArc.Plane;
            mArc = new Arc(new Plane(p.Origin, p.XAxis, -p.YAxis), mArc.Radius, new Interval(-mArc.AngleDomain.T1, -mArc.AngleDomain.T0));
            mDomain = new Interval(-mDomain.T1, -mDomain.T0);
            return true;
        }
        /// <summary>
        /// The radius scales by how far the plane's X axis stretches, so the result stays a
        /// circular arc even under a non-uniform scale or a shear, where the true image of a circle
        /// is an ellipse.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            Plane p = mArc.Plane;
            double scale = xform.Apply(p.XAxis).Length;
            mArc = new Arc(p.Transformed(xform), mArc.Radius * scale, mArc.AngleDomain);
            return true;
        }
        internal void AddArcToBox(ref BoundingBox box, Plane frame)
        {
            AddToBox(ref box, frame, mArc.StartPoint);
            AddToBox(ref box, frame, mArc.EndPoint);
            Plane p = mArc.Plane;
            foreach (Vector3d axis in new[] { frame.XAxis, frame.YAxis, frame.ZAxis })
            {
                double a = Math.Atan2(p.YAxis * axis, p.XAxis * axis);
                for (int k = 0; k < 2; k++)
                {
                    if (mArc.ContainsAngle(a + k * Math.PI, 0))
                        AddToBox(ref box, frame, mArc.PointAt(a + k * Math.PI));
                }
            }
        }
    }

    public class PolylineCurve : Curve
    {
        internal Polyline mPoints;
        internal List<double> mParameters;
        public PolylineCurve(Polyline polyline)
        {
            mPoints = new Polyline(polyline);
            mParameters = Enumerable.Range(0, mPoints.Count).Select(x => (double)x).ToList();
            mDomain = new Interval(0, Math.Max(0, mPoints.Count - 1));
        }
        private PolylineCurve(Polyline points, List<double> parameters)
        {
            mPoints = points;
            mParameters = parameters;
            mDomain = new Interval(parameters[0], parameters[parameters.Count - 1]);
        }
        public override bool IsValid => mPoints.Count >= 2 && mDomain.T0 < mDomain.T1 && mPoints.All(x => x.IsValid);
        public override bool IsClosed => mPoints.Count >= 4 && mPoints[0].DistanceTo(mPoints[mPoints.Count - 1]) <= 1e-8;
        internal override void SetDomain(Interval domain)
        {
            Interval old = mDomain;
            for (int i = 0; i < mParameters.Count; i++)
                mParameters[i] = domain.ParameterAt(old.NormalizedParameterAt(mParameters[i]));
            mDomain = domain;
        }
        internal override List<Curve> Pieces()
        {
            List<Curve> pieces = new List<Curve>();
            for (int i = 0; i + 1 < mPoints.Count; i++)
                pieces.Add(new LineCurve(new Line(mPoints[i], mPoints[i + 1]), new Interval(mParameters[i], mParameters[i + 1])));
            return pieces;
        }
        public override Curve DuplicateCurve() => new PolylineCurve(new Polyline(mPoints), new List<double>(mParameters));
        public override Curve Trim(double t0, double t1)
        {
            t0 = Math.Max(t0, mDomain.T0);
            t1 = Math.Min(t1, mDomain.T1);
            if (!(t0 < t1))
                return null;
            Polyline pts = new Polyline { PointAt(t0) };
            List<double> ts = new List<double> { t0 };
            for (int i = 0; i < mPoints.Count; i++)
            {
                if (mParameters[i] > t0 && mParameters[i] < t1)
                {
                    pts.Add(mPoints[i]);
                    ts.Add(mParameters[i]);
                }
            }
            pts.Add(PointAt(t1));
            ts.Add(t1);
            return new PolylineCurve(pts, ts);
        }
        public override Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (mPoints.Count < 2 || IsClosed)
                return null;
            PolylineCurve result = (PolylineCurve)DuplicateCurve();
            int n = mPoints.Count;
            if (side == CurveEnd.Start || side == CurveEnd.Both)
                result.mPoints[0] = mPoints[0] + (mPoints[0] - mPoints[1]).Unit() * length;
            if (side == CurveEnd.End || side == CurveEnd.Both)
                result.mPoints[n - 1] = mPoints[n - 1] + (mPoints[n - 1] - mPoints[n - 2]).Unit() * length;
            return result;
        }
        public override bool SetStartPoint(Point3d point)
        {
            if (mPoints.Count < 2)
                return false;
            mPoints[0] = point;
            return true;
        }
        public override bool SetEndPoint(Point3d point)
        {
            if (mPoints.Count < 2)
                return false;
            mPoints[mPoints.Count - 1] = point;
            return true;
        }
        public override bool Reverse()
        {
            mPoints.Reverse();
            mParameters = mParameters.Select(x => -x).Reverse().ToList();
            mDomain = new Interval(-mDomain.T1, -mDomain.T0);
            return true;
        }
        public override bool Transform(Transform xform)
        {
            mPoints.Transform(xform);
            return true;
        }
    }

    public class PolyCurve : Curve
    {
        internal List<Curve> mSegments = new List<Curve>();
        public PolyCurve() { }
        internal static PolyCurve FromSegments(IEnumerable<Curve> segments)
        {
            PolyCurve pc = new PolyCurve();
            foreach (Curve c in segments)
                pc.AddSegment(c);
            return pc;
        }
        private void AddSegment(Curve curve)
        {
            if (mSegments.Count > 0)
                curve.SetDomain(new Interval(mDomain.T1, mDomain.T1 + curve.mDomain.Length));
            mSegments.Add(curve);
            mDomain = new Interval(mSegments[0].mDomain.T0, curve.mDomain.T1);
        }
        public int SegmentCount => mSegments.Count;
        public Curve SegmentCurve(int index) => index >= 0 && index < mSegments.Count ? mSegments[index] : null;
        public override bool IsValid => mSegments.Count > 0 && mSegments.All(x => x.IsValid);
        public override bool IsClosed => mSegments.Count == 1 ? mSegments[0].IsClosed : mSegments.Count > 1 && PointAtStart.DistanceTo(PointAtEnd) <= 1e-8;
        internal override void SetDomain(Interval domain)
        {
            Interval old = mDomain;
            foreach (Curve c in mSegments)
                c.SetDomain(new Interval(domain.ParameterAt(old.NormalizedParameterAt(c.mDomain.T0)), domain.ParameterAt(old.NormalizedParameterAt(c.mDomain.T1))));
            mDomain = domain;
        }
        internal override List<Curve> Pieces() => mSegments.SelectMany(x => x.Pieces()).ToList();
        public override Curve DuplicateCurve() => DuplicatePolyCurve();
        public PolyCurve DuplicatePolyCurve()
        {
            PolyCurve pc = new PolyCurve { mDomain = mDomain };
            pc.mSegments = mSegments.Select(x => x.DuplicateCurve()).ToList();
            return pc;
        }
        public bool Append(Curve curve)
        {
            if (curve == null || !curve.IsValid)
                return false;
            Curve c = curve.DuplicateCurve();
            if (mSegments.Count > 0 && c.PointAtStart.DistanceTo(PointAtEnd) > 0)
                c.SetStartPoint(PointAtEnd);
            AddSegment(c);
            return true;
        }
        public bool Append(Arc arc) => Append(new ArcCurve(arc));
        public bool Append(Line line) => Append(new LineCurve(line));
        public bool RemoveNesting()
        {
            if (!mSegments.Any(x => x is PolyCurve))
                return false;
            mSegments = mSegments.SelectMany(x => x is PolyCurve ? ((PolyCurve)x).Explode() : new[] { x }).ToList();
            return true;
        }
        public Curve[] Explode() => mSegments.SelectMany(x => x is PolyCurve ? ((PolyCurve)x).Explode() : new[] { x.DuplicateCurve() }).ToArray();
        public override Curve Trim(double t0, double t1)
        {
            t0 = Math.Max(t0, mDomain.T0);
            t1 = Math.Min(t1, mDomain.T1);
            if (!(t0 < t1))
                return null;
            PolyCurve pc = new PolyCurve();
            foreach (Curve c in mSegments)
            {
                if (c.mDomain.T1 > t0 && c.mDomain.T0 < t1)
                {
                    Curve part = c.Trim(Math.Max(t0, c.mDomain.T0), Math.Min(t1, c.mDomain.T1));
                    if (part != null)
                    {
                        pc.mSegments.Add(part);
                        pc.mDomain = new Interval(pc.mSegments[0].mDomain.T0, part.mDomain.T1);
                    }
                }
            }
            return pc.mSegments.Count == 0 ? null : pc;
        }
        public override Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (mSegments.Count == 0 || IsClosed)
                return null;
            List<Curve> segments = mSegments.Select(x => x.DuplicateCurve()).ToList();
            if (segments.Count == 1)
                return segments[0].Extend(side, length, style);
            if (side == CurveEnd.Start || side == CurveEnd.Both)
                segments[0] = segments[0].Extend(CurveEnd.Start, length, style);
            if (side == CurveEnd.End || side == CurveEnd.Both)
                segments[segments.Count - 1] = segments[segments.Count - 1].Extend(CurveEnd.End, length, style);
            if (segments.Any(x => x == null))
                return null;
            return FromSegments(segments);
        }
        public override bool SetStartPoint(Point3d point) => mSegments.Count > 0 && mSegments[0].SetStartPoint(point);
        public override bool SetEndPoint(Point3d point) => mSegments.Count > 0 && mSegments[mSegments.Count - 1].SetEndPoint(point);
        public override bool Reverse()
        {
            mSegments.Reverse();
            foreach (Curve c in mSegments)
                c.Reverse();
            mDomain = new Interval(-mDomain.T1, -mDomain.T0);
            return true;
        }
        public override bool Transform(Transform xform)
        {
            foreach (Curve c in mSegments)
                c.Transform(xform);
            return true;
        }
    }

    public class NurbsCurve : Curve
    {
        internal Curve mShape;
        internal NurbsCurve(Curve shape)
        {
            mShape = shape;
            mDomain = shape.mDomain;
        }
        public override bool IsValid => mShape.IsValid;
        public override bool IsClosed => mShape.IsClosed;
        internal override void SetDomain(Interval domain)
        {
            mShape.SetDomain(domain);
            mDomain = domain;
        }
        internal override List<Curve> Pieces() => mShape.Pieces();
        public override Curve DuplicateCurve() => new NurbsCurve(mShape.DuplicateCurve());
        public override Point3d PointAt(double t) => mShape.PointAt(t);
        public override Vector3d TangentAt(double t) => mShape.TangentAt(t);
        public override double GetLength() => mShape.GetLength();
        public override Curve Trim(double t0, double t1)
        {
            Curve c = mShape.Trim(t0, t1);
            return c == null ? null : new NurbsCurve(c);
        }
        public override Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            Curve c = mShape.Extend(side, length, style);
            return c == null ? null : new NurbsCurve(c);
        }
        public override bool SetStartPoint(Point3d point) => mShape.SetStartPoint(point);
        public override bool SetEndPoint(Point3d point) => mShape.SetEndPoint(point);
        public override bool Reverse()
        {
            bool done = mShape.Reverse();
            mDomain = mShape.mDomain;
            return done;
        }
        public override bool Transform(Transform xform) => mShape.Transform(xform);
    }

    internal sealed class CubicSplineCurve : Curve
    {
        private const int Tessellation = 24;
        private List<Point3d[]> mSpans;
        internal CubicSplineCurve(List<Point3d[]> spans, Interval domain)
        {
            mSpans = spans;
            mDomain = domain;
        }
        private Point3d[] SpanAt(double t, out double u)
        {
            double s = mDomain.NormalizedParameterAt(t) * mSpans.Count;
            int i = Math.Max(0, Math.Min(mSpans.Count - 1, (int)Math.Floor(s)));
            u = s - i;
            return mSpans[i];
        }
        public override bool IsValid => mSpans.Count > 0 && mDomain.T0 < mDomain.T1;
        public override Point3d PointAt(double t)
        {
            double u;
            Point3d[] b = SpanAt(t, out u);
            double v = 1 - u;
            return new Point3d(0, 0, 0) + (v * v * v) * b[0].AsVector + (3 * u * v * v) * b[1].AsVector + (3 * u * u * v) * b[2].AsVector + (u * u * u) * b[3].AsVector;
        }
        public override Vector3d TangentAt(double t)
        {
            double u;
            Point3d[] b = SpanAt(t, out u);
            double v = 1 - u;
            return ((v * v) * (b[1] - b[0]) + (2 * u * v) * (b[2] - b[1]) + (u * u) * (b[3] - b[2])).Unit();
        }
        /// <summary>
        /// Each span is cut into 24 chords. The base Curve methods that work on pieces (length,
        /// closest point, trim, bounding box, planarity, and the polyline and arc tests) then run
        /// on these chords and only approximate the cubic, whereas RhinoCommon computes them on the
        /// exact NURBS curve.
        /// </summary>
        internal override List<Curve> Pieces()
        {
            List<Curve> pieces = new List<Curve>();
            int n = mSpans.Count * Tessellation;
            Point3d prev = PointAtStart;
            for (int i = 1; i <= n; i++)
            {
                double t0 = mDomain.ParameterAt((double)(i - 1) / n), t1 = mDomain.ParameterAt((double)i / n);
                Point3d next = PointAt(t1);
                pieces.Add(new LineCurve(new Line(prev, next), new Interval(t0, t1)));
                prev = next;
            }
            return pieces;
        }
        public override Curve DuplicateCurve() => new CubicSplineCurve(mSpans.Select(x => (Point3d[])x.Clone()).ToList(), mDomain);
        public override bool SetStartPoint(Point3d point)
        {
            mSpans[0][0] = point;
            return true;
        }
        public override bool SetEndPoint(Point3d point)
        {
            mSpans[mSpans.Count - 1][3] = point;
            return true;
        }
        public override bool Reverse()
        {
            mSpans.Reverse();
            foreach (Point3d[] b in mSpans)
                Array.Reverse(b);
            mDomain = new Interval(-mDomain.T1, -mDomain.T0);
            return true;
        }
        public override bool Transform(Transform xform)
        {
            foreach (Point3d[] b in mSpans)
            {
                for (int i = 0; i < 4; i++)
                    b[i] = xform.Apply(b[i]);
            }
            return true;
        }
    }
}
