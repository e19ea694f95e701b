/*
 * Section shapes from the catalogue, each able to draw itself as closed polylines and to write
 * itself as an IFC profile. The base holds the title, depth and width. Each shape adds its
 * thicknesses, builds its outline with the loop and circle helpers, and divides metre values by
 * scaleSI for the IFC database, recording the new entity's step id in genData.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.Geometry;

using ZenviNia.Ifc;

namespace ZenviNia.Structure.Props
{
    /// <summary>
    /// A catalogue section. Dimensions are in metres; outlines lie in the section plane with X
    /// across the width and Y up the depth, centred on the middle of the section.
    /// </summary>
    public abstract class StructBaseProperties
    {
        /// <summary>
        /// Title, overall depth and overall width, in metres.
        /// </summary>
        internal string mTitle = "";
        internal double mDepth;
        internal double mWidth;

        protected StructBaseProperties(string title, double depth, double width)
        {
            mTitle = title;
            mDepth = depth;
            mWidth = width;
        }
        public string Title { get { return mTitle; } }

        // Closed loops, the outer one first and then the holes, moved by offset.
        internal abstract List<Polyline> getOutlines(Vector3d offset);
        // The IFC profile in the database's length unit (scaleSI metres a unit).
        internal abstract IfcProfileDef createIfcProfile(DatabaseIfc db, string name, double scaleSI, List<int> genData);

        /// <summary>
        /// Reads coordinate pairs, ignoring a trailing odd value, and adds only the offset's X and
        /// Y, so every point lies at Z 0. Repeating the first point closes the loop, so at least
        /// one pair is needed.
        /// </summary>
        protected static Polyline loop(Vector3d offset, params double[] xy)
        {
            Polyline pl = new Polyline();
            for (int i = 0; i + 1 < xy.Length; i += 2)
                pl.Add(new Point3d(xy[i] + offset.X, xy[i + 1] + offset.Y, 0));
            pl.Add(pl[0]);
            return pl;
        }
        /// <summary>
        /// Makes 24 points at 15 degree steps, counter-clockwise from the +X direction, and closes
        /// them with loop.
        /// </summary>
        protected static Polyline circle(Vector3d offset, double radius)
        {
            const int n = 24;
            double[] xy = new double[2 * n];
            for (int i = 0; i < n; i++)
            {
                xy[2 * i] = radius * Math.Cos(i * ggBasic.TWOPI / n);
                xy[2 * i + 1] = radius * Math.Sin(i * ggBasic.TWOPI / n);
            }
            return loop(offset, xy);
        }
    }

    public class StructIProperties : StructBaseProperties
    {
        internal double mWebThickness, mFlangeThickness, mRadius;
        internal StructIProperties(string title, double depth, double width, double web, double flange, double radius) : base(title, depth, width)
        {
            mWebThickness = web;
            mFlangeThickness = flange;
            mRadius = radius;
        }
        internal override List<Polyline> getOutlines(Vector3d offset)
        {
            // Example: depth 0.2, width 0.1, web 0.0056 and flange 0.0085 give h 0.1, b 0.05, w
            // 0.0028 and f 0.0915. The twelve corners run counter-clockwise from the bottom left,
            // and the root radius is not drawn.
            double h = mDepth / 2, b = mWidth / 2, w = mWebThickness / 2, f = h - mFlangeThickness;
            return new List<Polyline>() { loop(offset, -b, -h, b, -h, b, -f, w, -f, w, f, b, f, b, h, -b, h, -b, f, -w, f, -w, -f, -b, -f) };
        }
        internal override IfcProfileDef createIfcProfile(DatabaseIfc db, string name, double scaleSI, List<int> genData)
        {
            // Example: with scaleSI 0.001, a millimetre database, a width of 0.1 m is written as
            // 100.
            IfcIShapeProfileDef profile = new IfcIShapeProfileDef(db, name, mWidth / scaleSI, mDepth / scaleSI, mWebThickness / scaleSI, mFlangeThickness / scaleSI) { FilletRadius = mRadius / scaleSI };
            genData.Add(profile.StepId);
            return profile;
        }
    }

    /// <summary>
    /// A channel with its web on the left (negative X) and the open side to the right.
    /// </summary>
    public class StructChannelProperties : StructBaseProperties
    {
        internal double mWebThickness, mFlangeThickness;
        internal StructChannelProperties(string title, double depth, double width, double web, double flange) : base(title, depth, width)
        {
            mWebThickness = web;
            mFlangeThickness = flange;
        }
        internal override List<Polyline> getOutlines(Vector3d offset)
        {
            // w is the inner face of the web, measured from the left edge: width 0.1 and web 0.006
            // give w = -0.044.
            double h = mDepth / 2, b = mWidth / 2, w = -b + mWebThickness, f = h - mFlangeThickness;
            return new List<Polyline>() { loop(offset, -b, -h, b, -h, b, -f, w, -f, w, f, b, f, b, h, -b, h) };
        }
        // IFC profiles here have no channel shape, so the outline is written as it is.
        internal override IfcProfileDef createIfcProfile(DatabaseIfc db, string name, double scaleSI, List<int> genData)
        {
            // The outline is taken at zero offset and scaled point by point to database units;
            // genData is passed to the profile constructor instead of being filled here.
            Polyline outline = getOutlines(Vector3d.Zero)[0];
            IfcProfileDef profile = new IfcArbitraryClosedProfileDef(db, name, new Polyline(outline.Select(p => new Point3d(p.X / scaleSI, p.Y / scaleSI, 0))), genData);
            return profile;
        }
    }

    public class StructRHSProperties : StructBaseProperties
    {
        internal double mThickness;
        internal StructRHSProperties(string title, double depth, double width, double thickness) : base(title, depth, width)
        {
            mThickness = thickness;
        }
        internal override List<Polyline> getOutlines(Vector3d offset)
        {
            double h = mDepth / 2, b = mWidth / 2, hi = h - mThickness, bi = b - mThickness;
            // The outer loop runs counter-clockwise and the hole clockwise, inset by the wall
            // thickness.
            return new List<Polyline>() { loop(offset, -b, -h, b, -h, b, h, -b, h), loop(offset, -bi, -hi, -bi, hi, bi, hi, bi, -hi) };
        }
        internal override IfcProfileDef createIfcProfile(DatabaseIfc db, string name, double scaleSI, List<int> genData)
        {
            IfcProfileDef profile = new IfcRectangleHollowProfileDef(db, name, mWidth / scaleSI, mDepth / scaleSI, mThickness / scaleSI);
            genData.Add(profile.StepId);
            return profile;
        }
    }

    public class StructCHSProperties : StructBaseProperties
    {
        internal double mThickness;
        /// <summary>
        /// The diameter serves as both depth and width.
        /// </summary>
        internal StructCHSProperties(string title, double diameter, double thickness) : base(title, diameter, diameter)
        {
            mThickness = thickness;
        }
        internal override List<Polyline> getOutlines(Vector3d offset)
        {
            Polyline inner = circle(offset, mDepth / 2 - mThickness);
            // Reversed so the hole runs clockwise, against the outer circle.
            inner.Reverse();
            return new List<Polyline>() { circle(offset, mDepth / 2), inner };
        }
        internal override IfcProfileDef createIfcProfile(DatabaseIfc db, string name, double scaleSI, List<int> genData)
        {
            // The IFC profile takes the outer radius, half the diameter.
            IfcProfileDef profile = new IfcCircleHollowProfileDef(db, name, mDepth / 2 / scaleSI, mThickness / scaleSI);
            genData.Add(profile.StepId);
            return profile;
        }
    }
}
