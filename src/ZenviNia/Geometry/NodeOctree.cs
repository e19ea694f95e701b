/*
 * Stores integer-tagged points in an octree and finds the stored point closest to a query within a
 * tolerance, which lets callers merge nearly equal points into one vertex. The root cell is made
 * by the first valid point or from given bounds. It doubles toward any point outside it, so
 * callers never size it. A leaf splits into eight children once it holds more than eight points,
 * unless it is already no wider than the tolerance.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace ZenviNia.Geometry
{
    public class PointLocation
    {
        public Point3d Location { get; }
        public PointLocation(Point3d location) { Location = location; }
    }

    public class TreeNode<TKey, TValue>
    {
        public TKey Index { get; }
        public TValue Value { get; }
        public TreeNode(TKey index, TValue value)
        {
            Index = index;
            Value = value;
        }
    }

    /// <summary>
    /// Points tagged with an int, found again by position within the tolerance. The root cube
    /// grows as points arrive outside it; a cell splits into eight once it holds more than
    /// LeafCapacity points.
    /// </summary>
    public class NodeOctree
    {
        private const int LeafCapacity = 8;
        private readonly double mTolerance;
        private Cell mRoot;

        // The highest tag added so far (-1 before the first), so Add(HighestTag + 1, p) numbers points
        // in order.
        public int HighestTag { get; set; } = -1;

        public NodeOctree(double tolerance)
        {
            // A zero or negative tolerance falls back to 1e-9, so searches and splits always have
            // a positive size.
            mTolerance = tolerance > 0 ? tolerance : 1e-9;
        }
        public NodeOctree(double tolerance, BoundingBox bounds) : this(tolerance)
        {
            Point3d min = bounds.Min, max = bounds.Max;
            if (min.IsValid && max.IsValid && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z)
            {
                // The cube is centred on the box, with a half-size of half the largest extent plus
                // the tolerance. A box 10 by 4 by 2 from the origin gives centre (5, 2, 1) and
                // half-size 5 plus the tolerance.
                double half = Math.Max(Math.Max(max.X - min.X, max.Y - min.Y), max.Z - min.Z) / 2 + mTolerance;
                mRoot = new Cell((min + max) / 2, half);
            }
        }

        /// <summary>
        /// The point nearest to location within the tolerance, or null.
        /// </summary>
        public TreeNode<int, PointLocation> FindEqual(Point3d location)
        {
            if (mRoot == null || !location.IsValid)
                return null;
            TreeNode<int, PointLocation> best = null;
            // Starting the best distance at the tolerance means only points within it can match.
            // On equal distances, the point visited last wins.
            double bestDistance = mTolerance;
            mRoot.Find(location, mTolerance, ref best, ref bestDistance);
            return best;
        }

        public TreeNode<int, PointLocation> Add(int tag, Point3d location)
        {
            TreeNode<int, PointLocation> node = new TreeNode<int, PointLocation>(tag, new PointLocation(location));
            if (tag > HighestTag)
                HighestTag = tag;
            // A point with invalid coordinates gets a node but is not stored, so it can never be
            // found.
            if (!location.IsValid)
                return node;
            if (mRoot == null)
                mRoot = new Cell(location, Math.Max(1.0, mTolerance * 1024));
            while (!mRoot.Contains(location))
                mRoot = mRoot.Grow(location);
            mRoot.Insert(node, mTolerance);
            return node;
        }

        private class Cell
        {
            private readonly Point3d mCenter;
            private readonly double mHalf;
            private List<TreeNode<int, PointLocation>> mItems = new List<TreeNode<int, PointLocation>>();
            private Cell[] mChildren;

            internal Cell(Point3d center, double half)
            {
                mCenter = center;
                mHalf = half;
            }
            internal bool Contains(Point3d p)
            {
                return Math.Abs(p.X - mCenter.X) <= mHalf && Math.Abs(p.Y - mCenter.Y) <= mHalf && Math.Abs(p.Z - mCenter.Z) <= mHalf;
            }
            private int Octant(Point3d p)
            {
                // Bit 1 is X, bit 2 is Y and bit 4 is Z, each set when the coordinate is at or
                // above the centre, so a point on a centre plane goes to the upper side.
                return (p.X >= mCenter.X ? 1 : 0) + (p.Y >= mCenter.Y ? 2 : 0) + (p.Z >= mCenter.Z ? 4 : 0);
            }
            private static Point3d Shift(Point3d center, int octant, double offset)
            {
                return new Point3d(center.X + ((octant & 1) != 0 ? offset : -offset), center.Y + ((octant & 2) != 0 ? offset : -offset), center.Z + ((octant & 4) != 0 ? offset : -offset));
            }
            // A root twice the size, toward p, with this cell as one of its eight children.
            internal Cell Grow(Point3d p)
            {
                // The new centre lies one half-size from this centre toward p, and with the
                // doubled half-size this cell fills exactly one octant. Centre 0, half 1 and p (3,
                // 0, -3) give octant 3, new centre (1, 1, -1) and half 2, with the old cell in
                // octant 4.
                Cell root = new Cell(Shift(mCenter, Octant(p), mHalf), mHalf * 2);
                root.mItems = null;
                root.mChildren = new Cell[8];
                root.mChildren[root.Octant(mCenter)] = this;
                return root;
            }
            internal void Insert(TreeNode<int, PointLocation> node, double tolerance)
            {
                if (mChildren == null)
                {
                    mItems.Add(node);
                    // A cell no wider than the tolerance keeps adding items instead of splitting,
                    // which stops coinciding points from splitting cells without end.
                    if (mItems.Count > LeafCapacity && mHalf > tolerance)
                    {
                        List<TreeNode<int, PointLocation>> items = mItems;
                        mItems = null;
                        mChildren = new Cell[8];
                        // mChildren is set before the loop, so each item takes the branch path
                        // down into a child.
                        foreach (TreeNode<int, PointLocation> item in items)
                            Insert(item, tolerance);
                    }
                    return;
                }
                Point3d p = node.Value.Location;
                int octant = Octant(p);
                if (mChildren[octant] == null)
                    mChildren[octant] = new Cell(Shift(mCenter, octant, mHalf / 2), mHalf / 2);
                mChildren[octant].Insert(node, tolerance);
            }
            internal void Find(Point3d p, double tolerance, ref TreeNode<int, PointLocation> best, ref double bestDistance)
            {
                double reach = mHalf + tolerance;
                // A cell is skipped when the point is farther than its half-size plus the
                // tolerance from its centre on any axis.
                if (Math.Abs(p.X - mCenter.X) > reach || Math.Abs(p.Y - mCenter.Y) > reach || Math.Abs(p.Z - mCenter.Z) > reach)
                    return;
                if (mChildren == null)
                {
                    foreach (TreeNode<int, PointLocation> item in mItems)
                    {
                        double d = item.Value.Location.DistanceTo(p);
                        if (d <= bestDistance)
                        {
                            bestDistance = d;
                            best = item;
                        }
                    }
                    return;
                }
                foreach (Cell child in mChildren)
                    child?.Find(p, tolerance, ref best, ref bestDistance);
            }
        }
    }
}
