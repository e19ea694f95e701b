using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace ZenviNia.Geometry
{
    internal static class BasicOpenNurbs
    {
        internal static double Dot(Vector3d a, Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
        // Newell's normal of a polygon: it follows the winding, and its length is twice the area.
        internal static Vector3d PolygonNormal(IList<Point3d> points)
        {
            double x = 0, y = 0, z = 0;
            int n = points.Count;
            for (int i = 0; i < n; i++)
            {
                Point3d a = points[i], b = points[(i + 1) % n];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }
        // Angle in radians between 0 and pi.
        internal static double calcAngleBetweenVectors(Vector3d a, Vector3d b)
        {
            return Math.Atan2(Vector3d.CrossProduct(a, b).Length, Dot(a, b));
        }
        // Angle from a to b turning about normal, between 0 and 2 pi.
        internal static double calcAngleBetweenVectors(Vector3d normal, Vector3d a, Vector3d b)
        {
            double n = normal.Length;
            double angle = Math.Atan2(n > 0 ? Dot(Vector3d.CrossProduct(a, b), normal) / n : Vector3d.CrossProduct(a, b).Length, Dot(a, b));
            return angle < 0 ? angle + ggBasic.TWOPI : angle;
        }

        /// <summary>
        /// Moves plane by transform. A rigid transform (axes stay unit length and square within
        /// angleTolerance) leaves nothing over, and residual is Unset. Otherwise the result is the
        /// moved plane made orthonormal, and residual is what geometry described in the old plane
        /// still needs, in the new plane's coordinates.
        /// </summary>
        internal static Plane TransformPlane(Plane plane, Transform transform, double angleTolerance, out Transform residual)
        {
            Point3d origin = plane.Origin;
            origin.Transform(transform);
            Vector3d x = MoveVector(plane.Origin, plane.XAxis, transform, origin);
            Vector3d y = MoveVector(plane.Origin, plane.YAxis, transform, origin);
            Vector3d z = MoveVector(plane.Origin, plane.ZAxis, transform, origin);
            Plane result = new Plane(origin, x, y);
            double lengthTolerance = Math.Max(angleTolerance, 1e-9);
            bool rigid = Math.Abs(x.Length - 1) < lengthTolerance && Math.Abs(y.Length - 1) < lengthTolerance && Math.Abs(z.Length - 1) < lengthTolerance
                && Math.Abs(calcAngleBetweenVectors(x, y) - Math.PI / 2) < angleTolerance
                && calcAngleBetweenVectors(Vector3d.CrossProduct(x, y), z) < angleTolerance;
            residual = rigid ? Transform.Unset : Transform.ChangeBasis(Plane.WorldXY, result) * transform * Transform.ChangeBasis(plane, Plane.WorldXY);
            return result;
        }
        private static Vector3d MoveVector(Point3d from, Vector3d v, Transform transform, Point3d movedFrom)
        {
            Point3d tip = from + v;
            tip.Transform(transform);
            return tip - movedFrom;
        }
    }
}
