// Stand-in for RhinoCommon (Rhino.Geometry.Intersect): line/line, line and arc segment and brep/plane intersections, written for ZenviNia's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        internal IntersectionEvent(double a, double b, Point3d pointA, Point3d pointB)
        {
            ParameterA = a;
            ParameterB = b;
            PointA = pointA;
            PointB = pointB;
        }
        public double ParameterA { get; private set; }
        public double ParameterB { get; private set; }
        public Point3d PointA { get; private set; }
        public Point3d PointB { get; private set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> mEvents;
        internal CurveIntersections(List<IntersectionEvent> events) => mEvents = events;
        public int Count => mEvents.Count;
        public IEnumerator<IntersectionEvent> GetEnumerator() => mEvents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b)
        {
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w, d = uu * vv - uv * uv;
            a = b = 0;
            if (uu <= 0 || vv <= 0 || d <= 1e-14 * uu * vv)
                return false;
            a = (uv * vw - vv * uw) / d;
            b = (uu * vw - uv * uw) / d;
            return true;
        }

        /// <summary>
        /// overlapTolerance is ignored in this stub and every event it makes is a point event,
        /// whereas RhinoCommon reports overlapping stretches of the two curves as overlap events.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            if (curveA == null || curveB == null)
                return null;
            List<Point3d> points = new List<Point3d>();
            foreach (Curve pa in curveA.Pieces())
            {
                foreach (Curve pb in curveB.Pieces())
                    points.AddRange(PiecePoints(pa, pb, tolerance));
            }
            List<IntersectionEvent> events = new List<IntersectionEvent>();
            foreach (Point3d p in points)
            {
                double ta, tb;
                curveA.ClosestPoint(p, out ta);
                curveB.ClosestPoint(p, out tb);
                Point3d qa = curveA.PointAt(ta), qb = curveB.PointAt(tb);
                if (qa.DistanceTo(qb) > tolerance || events.Any(e => e.PointA.DistanceTo(qa) <= tolerance))
                    continue;
                events.Add(new IntersectionEvent(ta, tb, qa, qb));
            }
            return new CurveIntersections(events.OrderBy(e => e.ParameterA).ToList());
        }

        private static IEnumerable<Point3d> PiecePoints(Curve a, Curve b, double tol)
        {
            ArcCurve arcA = a as ArcCurve, arcB = b as ArcCurve;
            if (arcA == null && arcB == null)
                return SegmentSegment(new Line(a.PointAtStart, a.PointAtEnd), new Line(b.PointAtStart, b.PointAtEnd), tol);
            if (arcA != null && arcB != null)
                return ArcArc(arcA.mArc, arcB.mArc, tol);
            return LineArc(arcA == null ? new Line(a.PointAtStart, a.PointAtEnd) : new Line(b.PointAtStart, b.PointAtEnd), (arcA ?? arcB).mArc, tol);
        }

        private static List<Point3d> SegmentSegment(Line p, Line q, double tol)
        {
            List<Point3d> result = new List<Point3d>();
            double s, t;
            if (!LineLine(p, q, out s, out t))
            {
                foreach (Point3d end in new[] { q.From, q.To })
                {
                    if (p.ClosestPoint(end, true).DistanceTo(end) <= tol)
                        result.Add(end);
                }
                foreach (Point3d end in new[] { p.From, p.To })
                {
                    if (q.ClosestPoint(end, true).DistanceTo(end) <= tol)
                        result.Add(end);
                }
                return result;
            }
            s = Math.Max(0, Math.Min(1, s));
            t = q.ClosestParameter(p.PointAt(s));
            t = Math.Max(0, Math.Min(1, t));
            s = Math.Max(0, Math.Min(1, p.ClosestParameter(q.PointAt(t))));
            if (p.PointAt(s).DistanceTo(q.PointAt(t)) <= tol)
                result.Add(p.PointAt(s));
            return result;
        }

        private static bool OnArc(Arc arc, Point3d p, double tol)
        {
            Point3d local;
            arc.Plane.RemapToPlaneSpace(p, out local);
            return Math.Abs(local.Z) <= tol && Math.Abs(Math.Sqrt(local.X * local.X + local.Y * local.Y) - arc.Radius) <= tol && arc.ContainsAngle(Math.Atan2(local.Y, local.X), tol / arc.Radius);
        }

        private static List<Point3d> LineArc(Line line, Arc arc, double tol)
        {
            List<Point3d> candidates = new List<Point3d>();
            Plane plane = arc.Plane;
            double d0 = plane.DistanceTo(line.From), d1 = plane.DistanceTo(line.To);
            if (Math.Abs(d0) <= tol && Math.Abs(d1) <= tol)
            {
                Vector3d d = line.Direction, w = line.From - arc.Center;
                double qa = d * d, qb = 2 * (d * w), qc = w * w - arc.Radius * arc.Radius, disc = qb * qb - 4 * qa * qc;
                if (qa <= 0)
                    return candidates;
                if (disc < 0)
                    candidates.Add(line.PointAt(-qb / (2 * qa)));
                else
                {
                    candidates.Add(line.PointAt((-qb - Math.Sqrt(disc)) / (2 * qa)));
                    candidates.Add(line.PointAt((-qb + Math.Sqrt(disc)) / (2 * qa)));
                }
            }
            else if ((d0 > 0) != (d1 > 0) || Math.Abs(d0) <= tol || Math.Abs(d1) <= tol)
                candidates.Add(line.PointAt(d0 == d1 ? 0 : d0 / (d0 - d1)));
            return candidates.Where(p => line.ClosestPoint(p, true).DistanceTo(p) <= tol && OnArc(arc, p, tol)).ToList();
        }

        private static List<Point3d> ArcArc(Arc a, Arc b, double tol)
        {
            List<Point3d> candidates = new List<Point3d>();
            Plane pa = a.Plane, pb = b.Plane;
            double c = pb.DistanceTo(a.Center), ca = a.Radius * (pa.XAxis * pb.Normal), sa = a.Radius * (pa.YAxis * pb.Normal);
            double r = Math.Sqrt(ca * ca + sa * sa);
            if (Math.Abs(c) + r <= tol)
            {
                Vector3d between = b.Center - a.Center;
                double d = between.Length;
                if (d <= RhinoMath.ZeroTolerance || d > a.Radius + b.Radius + tol || d < Math.Abs(a.Radius - b.Radius) - tol)
                    return candidates;
                Vector3d u = between / d, v = Vector3d.CrossProduct(pa.Normal, u);
                double x = (d * d + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * d);
                double h = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - x * x));
                candidates.Add(a.Center + x * u + h * v);
                candidates.Add(a.Center + x * u - h * v);
            }
            else
            {
                if (r <= RhinoMath.ZeroTolerance || Math.Abs(c) > r + tol)
                    return candidates;
                double phase = Math.Atan2(sa, ca), spread = Math.Acos(Math.Max(-1, Math.Min(1, -c / r)));
                candidates.Add(a.PointAt(phase + spread));
                candidates.Add(a.PointAt(phase - spread));
            }
            return candidates.Where(p => OnArc(a, p, tol) && OnArc(b, p, tol)).ToList();
        }

        /// <summary>
        /// Unlike RhinoCommon, this stub always leaves intersectionPoints empty and skips faces
        /// parallel to the plane. It also cuts each face as a flat region in its frame, bounded by
        /// its trim edges, rather than intersecting the face's underlying surface.
        /// </summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            if (brep == null || !plane.IsValid)
                return false;
            List<Curve> segments = new List<Curve>();
            foreach (BrepFace face in brep.mFaces)
            {
                Plane frame = face.Frame;
                Vector3d direction = Vector3d.CrossProduct(frame.Normal, plane.Normal);
                if (direction.Length <= 1e-10)
                    continue;
                List<Point3d> crossings = new List<Point3d>();
                foreach (BrepTrim trim in face.mLoops.SelectMany(l => l.mTrims))
                {
                    foreach (Curve piece in trim.mEdge.mCurve.Pieces())
                    {
                        ArcCurve arc = piece as ArcCurve;
                        if (arc == null)
                        {
                            double d0 = plane.DistanceTo(piece.PointAtStart), d1 = plane.DistanceTo(piece.PointAtEnd);
                            if ((d0 > 0) != (d1 > 0))
                                crossings.Add(new Line(piece.PointAtStart, piece.PointAtEnd).PointAt(d0 / (d0 - d1)));
                            continue;
                        }
                        Arc a = arc.mArc;
                        double c = plane.DistanceTo(a.Center), ca = a.Radius * (a.Plane.XAxis * plane.Normal), sa = a.Radius * (a.Plane.YAxis * plane.Normal);
                        double r = Math.Sqrt(ca * ca + sa * sa);
                        if (r <= RhinoMath.ZeroTolerance || Math.Abs(c) > r)
                            continue;
                        double phase = Math.Atan2(sa, ca), spread = Math.Acos(Math.Max(-1, Math.Min(1, -c / r)));
                        foreach (double angle in new[] { phase + spread, phase - spread })
                        {
                            Point3d p = a.PointAt(angle);
                            if (a.ContainsAngle(angle, 0) && !crossings.Any(q => q.DistanceTo(p) <= tolerance))
                                crossings.Add(p);
                        }
                    }
                }
                Point3d origin = crossings.Count > 0 ? crossings[0] : frame.Origin;
                List<Point3d> sorted = crossings.OrderBy(p => (p - origin) * direction).ToList();
                for (int i = 0; i + 1 < sorted.Count; i += 2)
                {
                    if (sorted[i].DistanceTo(sorted[i + 1]) > tolerance)
                        segments.Add(new LineCurve(sorted[i], sorted[i + 1]));
                }
            }
            intersectionCurves = Curve.JoinCurves(segments, tolerance);
            return true;
        }
    }
}
