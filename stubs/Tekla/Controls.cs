// Stand-in for Tekla Structures (Tekla.Structures.Model): control points, lines, circles and planes kept in the current Model, written for ZenviNia's calls.
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class ControlPoint : ModelObject
    {
        public Point Point { get; set; } = new Point();

        internal override Point[] GetPoints()
        {
            return new Point[] { Point };
        }
        internal override void SetPoints(Point[] points)
        {
            Point = points[0];
        }
    }

    public class ControlLine : ModelObject
    {
        // Named as System.Drawing colours, so a Color.Name parses to its member.
        public enum ControlLineColorEnum
        {
            Black,
            White,
            Red,
            Green,
            Blue,
            Cyan,
            Yellow,
            Magenta,
            Gray
        }

        public LineSegment Line { get; set; } = new LineSegment(new Point(), new Point());
        public ControlLineColorEnum Color { get; set; }
        public double Extension { get; set; }
        public bool IsMagnetic { get; set; }

        internal override Point[] GetPoints()
        {
            return new Point[] { Line.Point1, Line.Point2 };
        }
        internal override void SetPoints(Point[] points)
        {
            Line = new LineSegment(points[0], points[1]);
        }
    }

    public class ControlCircle : ModelObject
    {
        // Named as System.Drawing colours, so a Color.Name parses to its member.
        public enum ControlCircleColorEnum
        {
            Black,
            White,
            Red,
            Green,
            Blue,
            Cyan,
            Yellow,
            Magenta,
            Gray
        }

        public Point Point1 { get; set; } = new Point();
        public Point Point2 { get; set; } = new Point();
        public Point Point3 { get; set; } = new Point();
        public ControlCircleColorEnum Color { get; set; }
        public double Extension { get; set; }

        internal override Point[] GetPoints()
        {
            return new Point[] { Point1, Point2, Point3 };
        }
        internal override void SetPoints(Point[] points)
        {
            Point1 = points[0];
            Point2 = points[1];
            Point3 = points[2];
        }
    }

    public class Plane
    {
        public Point Origin { get; set; } = new Point();
        public Vector AxisX { get; set; } = new Vector(1, 0, 0);
        public Vector AxisY { get; set; } = new Vector(0, 1, 0);

        // The axes travel as their tip points, so they turn with the work plane but keep their length.
        internal Point[] GetPoints()
        {
            return new Point[] { Origin, Point.Add(Origin, AxisX, 1), Point.Add(Origin, AxisY, 1) };
        }
        internal static Plane FromPoints(Point[] points)
        {
            return new Plane { Origin = points[0], AxisX = Point.Subtract(points[1], points[0]), AxisY = Point.Subtract(points[2], points[0]) };
        }
    }

    public class ControlPlane : ModelObject
    {
        public Plane Plane { get; set; } = new Plane();
        public bool IsMagnetic { get; set; }

        internal override Point[] GetPoints()
        {
            return Plane.GetPoints();
        }
        internal override void SetPoints(Point[] points)
        {
            Plane = Plane.FromPoints(points);
        }
    }
}
