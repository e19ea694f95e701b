/*
 * Wraps Rhino's planar brep creation for one curve, a set of curves or a set of polylines. It also
 * splits brep edges where they turn sharply, and finds the plane of a planar face from points
 * sampled along its outer loop.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ZenviNia.Geometry
{
    internal static class BrepBuilder
    {
        internal static Brep[] CreatePlanarBreps(Curve loop, double tolerance)
        {
            return Brep.CreatePlanarBreps(new[] { loop }, tolerance);
        }
        internal static Brep[] CreatePlanarBreps(IEnumerable<Curve> loops, double tolerance)
        {
            return Brep.CreatePlanarBreps(loops, tolerance);
        }
        internal static Brep[] CreatePlanarBreps(IEnumerable<Polyline> loops, double tolerance)
        {
            // Each polyline becomes a PolylineCurve, so every overload ends in the same Rhino
            // call.
            return Brep.CreatePlanarBreps(loops.Select(x => (Curve)new PolylineCurve(x)).ToList(), tolerance);
        }

        /// <summary>
        /// A copy of brep whose edges are split where their direction turns by more than
        /// angleThreshold (radians).
        /// </summary>
        internal static Brep SplitKinkyEdges(Brep brep, double angleThreshold)
        {
            Brep copy = brep.DuplicateBrep();
            // The count is read once, so only the edges present before any splitting are visited.
            int count = copy.Edges.Count;
            for (int i = 0; i < count; i++)
            {
                BrepEdge edge = copy.Edges[i];
                Interval domain = edge.Domain;
                // step is a thousandth of the domain. For [0, 10] it is 0.01, and a kink at 4 is
                // judged by the tangents at 3.99 and 4.01.
                double step = domain.Length / 1000, t = domain.Min, kink;
                List<double> splits = new List<double>();
                while (edge.GetNextDiscontinuity(Continuity.C1_continuous, t, domain.Max, out kink) && kink < domain.Max - step)
                {
                    // Discontinuities within one step of the start are skipped, because a tangent
                    // one step before them would fall outside the domain.
                    if (kink > domain.Min + step && BasicOpenNurbs.calcAngleBetweenVectors(edge.TangentAt(kink - step), edge.TangentAt(kink + step)) > angleThreshold)
                        splits.Add(kink);
                    // Moving one step past the kink keeps the search from finding the same
                    // discontinuity again.
                    t = kink + step;
                }
                if (splits.Count > 0)
                    copy.Edges.SplitEdgeAtParameters(i, splits);
            }
            return copy;
        }

        /// <summary>
        /// Plane of a planar face through its outer loop, with the normal of the surface (the
        /// loop's turning sense); Unset for a face that is not planar within tolerance.
        /// </summary>
        internal static Plane GetSurfacePlane(BrepFace face, double tolerance)
        {
            if (!face.IsPlanar(tolerance) || face.OuterLoop == null)
                return Plane.Unset;
            List<Point3d> points = new List<Point3d>();
            foreach (BrepTrim trim in face.OuterLoop.Trims)
            {
                BrepEdge edge = trim.Edge;
                if (edge == null)
                    continue;
                Interval domain = edge.Domain;
                // A straight edge gives only its start point; a curved one gives eight points. An
                // edge's end point is left out because it is the next trim's start.
                int n = edge.IsLinear(tolerance) ? 1 : 8;
                for (int k = 0; k < n; k++)
                {
                    double s = (double)k / n;
                    // A reversed trim walks the edge from Max downward, so the points follow the
                    // loop's direction.
                    points.Add(edge.PointAt(trim.IsReversed() ? domain.Max - s * domain.Length : domain.Min + s * domain.Length));
                }
            }
            Vector3d normal = BasicOpenNurbs.PolygonNormal(points);
            if (points.Count < 3 || normal.IsZero)
                return Plane.Unset;
            Plane plane = new Plane(points[0], normal);
            // The plane is rejected unless every sampled point lies within tolerance of it.
            foreach (Point3d p in points)
                if (plane.ClosestPoint(p).DistanceTo(p) > tolerance)
                    return Plane.Unset;
            return plane;
        }
    }
}
