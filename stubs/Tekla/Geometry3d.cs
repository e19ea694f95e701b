// Stand-in for Tekla Structures (Tekla.Structures.Geometry3d): points, vectors, coordinate systems and line segments as plain maths, written for ZenviNia's calls.
using System;
using System.Globalization;

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X;
        public double Y;
        public double Z;

        public Point()
        {
        }
        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal static Vector Subtract(Point a, Point b)
        {
            return new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
        internal static Point Add(Point p, Vector v, double factor)
        {
            return new Point(p.X + factor * v.X, p.Y + factor * v.Y, p.Z + factor * v.Z);
        }
        public override string ToString()
        {
            return "(" + X.ToString("0.000", CultureInfo.InvariantCulture) + ", " + Y.ToString("0.000", CultureInfo.InvariantCulture) + ", " + Z.ToString("0.000", CultureInfo.InvariantCulture) + ")";
        }
    }

    public class Vector : Point
    {
        public Vector() : base(0, 0, 0)
        {
        }
        public Vector(double x, double y, double z) : base(x, y, z)
        {
        }

        /// <summary>
        /// Dot, Cross, GetLength and GetNormal are internal in this stub, so code outside it cannot
        /// call them, although Tekla's Vector offers them publicly.
        /// </summary>
        internal double Dot(Vector v)
        {
            return X * v.X + Y * v.Y + Z * v.Z;
        }
        internal Vector Cross(Vector v)
        {
            return new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        }
        internal double GetLength()
        {
            return Math.Sqrt(Dot(this));
        }
        internal Vector Scaled(double factor)
        {
            return new Vector(X * factor, Y * factor, Z * factor);
        }
        // Unit vector, or null for a zero vector.
        internal Vector GetNormal()
        {
            double length = GetLength();
            return length < 1e-12 ? null : Scaled(1 / length);
        }
    }

    public class CoordinateSystem
    {
        public Point Origin { get; set; }
        public Vector AxisX { get; set; }
        public Vector AxisY { get; set; }

        public CoordinateSystem() : this(new Point(), new Vector(1, 0, 0), new Vector(0, 1, 0))
        {
        }
        public CoordinateSystem(Point origin, Vector axisX, Vector axisY)
        {
            Origin = origin;
            AxisX = axisX;
            AxisY = axisY;
        }
    }

    public class LineSegment
    {
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }

        public LineSegment(Point point1, Point point2)
        {
            Point1 = point1;
            Point2 = point2;
        }
    }
}
