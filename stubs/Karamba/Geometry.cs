// Stand-in for Karamba3D (Karamba.Geometry): points, vectors and planes of the model, written for ZenviNia's calls.
using System;

namespace Karamba.Geometry
{
    public struct Point3
    {
        public double X;
        public double Y;
        public double Z;

        public Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public struct Vector3
    {
        public double X;
        public double Y;
        public double Z;

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        public bool IsTiny(double tolerance)
        {
            return Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;
        }
    }

    public struct Plane3
    {
        public Point3 Origin;
        public Vector3 XAxis;
        public Vector3 YAxis;

        public Plane3(Point3 origin, Vector3 xAxis, Vector3 yAxis)
        {
            Origin = origin;
            XAxis = xAxis;
            YAxis = yAxis;
        }
    }
}
