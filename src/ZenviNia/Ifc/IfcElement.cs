/*
 * Builds linear building elements such as beams, columns, members, piles, assemblies and
 * fasteners, together with their type objects, and writes and reads their attributes. The
 * geometric constructors first reduce a line, arc or curve axis to a polyline path. They then
 * place the element at the start of the path with Z along the first segment. Finally they extrude
 * the first material profile of the type along each segment, optionally clipping every extrusion
 * by half-spaces. The database tolerance decides both how finely curves are subdivided and which
 * short segments are dropped. Each subclass appends its own STEP fields after the base string and
 * reads them back in the same order for the same release, so the writer and reader of every class
 * must change together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    [Serializable]
    public abstract class IfcElement : IfcProduct
    {
        /// <summary>
        /// Null means no tag: the XML and JSON writers then leave the attribute out, while the STEP
        /// writer still emits a field for it.
        /// </summary>
        internal string mTag = null;
        internal bool mExtrusionFaceBased = false;
        public string Tag { get { return mTag; } set { mTag = value; } }

        protected IfcElement() : base() { }
        protected IfcElement(DatabaseIfc db) : base(db) { }
        /// <summary>
        /// Copies only the tag; every other attribute is left to the base duplicate constructor.
        /// </summary>
        protected IfcElement(DatabaseIfc db, IfcElement e, DuplicateOptions options) : base(db, e, options) { mTag = e.mTag; }
        protected IfcElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
        /// <summary>
        /// The first profile of the usage extruded along the placement's Z axis.
        /// </summary>
        protected IfcElement(IfcProduct host, IfcMaterialProfileSetUsage profile, IfcAxis2Placement3D placement, double length)
            : base(host, new IfcLocalPlacement(host.ObjectPlacement, placement, null), null)
        {
            // The two-point path is a single segment running up local Z, so it gives one
            // extrusion. A length shorter than the tolerance gives no body, because setBody skips
            // such segments. A negative length extrudes downward, since the segment's direction
            // sets the extrusion axis.
            setProfileBody(profile, new List<Point3d>() { Point3d.Origin, new Point3d(0, 0, length) });
        }
        /// <summary>
        /// The first profile of the usage revolved by arcAngle about the axis through arcOrigin
        /// parallel to the placement's Y axis, as straight extrusions within tolerance.
        /// </summary>
        protected IfcElement(IfcProduct host, IfcMaterialProfileSetUsage profile, IfcAxis2Placement3D placement, Tuple<double, double> arcOrigin, double arcAngle)
            : base(host, new IfcLocalPlacement(host.ObjectPlacement, placement, null), null)
        {
            // The count keeps the sagitta of each chord within tolerance: a chord spanning angle t
            // has sagitta r(1-cos(t/2)), so each span may be at most 2·acos(1-tol/r). Example: r =
            // 1000, tol = 1 gives a span of about 0.0894 rad, so a quarter turn (1.5708) needs
            // ceil(17.56) = 18 segments. The result is clamped to 1..64, a zero angle still gives
            // one segment, and a radius below tolerance is treated as straight.
            double radius = Math.Abs(arcOrigin.Item1), tol = mDatabase.Tolerance;
            int count = radius < tol ? 1 : (int)Math.Min(64, Math.Max(1, Math.Ceiling(Math.Abs(arcAngle) / (2 * Math.Acos(Math.Max(-1, 1 - tol / radius))))));
            List<Point3d> path = new List<Point3d>();
            for (int i = 0; i <= count; i++)
            {
                // Segment i covers an equal share of the angle, so count segments take count + 1
                // points from 0 to arcAngle inclusive.
                double angle = arcAngle * i / count;
                // The points lie on a circle centred at (Item1, 0, 0) in the local XZ plane,
                // starting at the origin tangent to Z. Example: Item1 = 1000 and angle π/2 give
                // (1000, 0, 1000). A negative Item1 bends the path toward -X.
                path.Add(new Point3d(arcOrigin.Item1 * (1 - Math.Cos(angle)), 0, arcOrigin.Item1 * Math.Sin(angle)));
            }
            // The path is already in placement coordinates, so it goes straight to the body
            // without any transformation.
            setProfileBody(profile, path);
        }
        /// <summary>
        /// A line becomes a two-point path and therefore a single extrusion.
        /// </summary>
        protected IfcElement(IfcObjectDefinition host, IfcTypeProduct type, Line axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData)
            : this(host, type, new List<Point3d>() { axis.From, axis.To }, orientation, cardinal, clippings, genData) { }
        /// <summary>
        /// An arc is always subdivided, using the host database's tolerance rather than a
        /// caller-supplied one.
        /// </summary>
        protected IfcElement(IfcObjectDefinition host, IfcTypeProduct type, Arc axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData)
            : this(host, type, divide(new ArcCurve(axis), host.Database.Tolerance), orientation, cardinal, clippings, genData) { }
        /// <summary>
        /// A curve that is straight within tol keeps only its end points; otherwise it is
        /// subdivided with that same tol.
        /// </summary>
        protected IfcElement(IfcObjectDefinition host, IfcTypeProduct type, Curve axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, double tol, List<int> genData)
            : this(host, type, axis.IsLinear(tol) ? new List<Point3d>() { axis.PointAtStart, axis.PointAtEnd } : divide(axis, tol), orientation, cardinal, clippings, genData) { }
        /// <summary>
        /// Placed at the start of the path with Z along its first segment and Y towards the
        /// orientation; the body extrudes the type's first material profile along each segment.
        /// The cardinal point goes to the associated profile set usage, not into the geometry.
        /// </summary>
        private IfcElement(IfcObjectDefinition host, IfcTypeProduct type, List<Point3d> path, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData)
            : base(host, placementAt(host, axisPlane(path[0], path[path.Count - 1] - path[0], path.Count > 1 ? path[1] - path[0] : Vector3d.ZAxis, orientation), genData), null)
        {
            // The type relationship is set even when no usable profile is found below.
            if (type != null)
                setRelatingType(type);
            IfcMaterialProfileSet set = type == null ? null : type.getMaterialProfileSet();
            // Takes the first non-null profile in the set's order; any later profiles are ignored
            // for the geometry.
            IfcProfileDef profile = set == null ? null : set.MaterialProfiles.Select(x => x.Profile).FirstOrDefault(x => x != null);
            // Without a profile the element keeps its placement and type but gets no
            // representation.
            if (profile == null)
                return;
            // The cardinal point reaches the element only through this usage; the path is not
            // offset by it.
            set.Usage(cardinal).Associate(this);
            // Maps world coordinates into the full global frame of the new placement, including
            // any host chain. As a result the first path point becomes the local origin and a
            // straight path runs along local +Z.
            Transform toLocal = Transform.ChangeBasis(Plane.WorldXY, mObjectPlacement.GlobalPlane());
            List<Point3d> local = path.Select(x => { Point3d p = x; p.Transform(toLocal); return p; }).ToList();
            // Clipping planes are taken to the same local frame as the path; a null list means no
            // clipping.
            List<Plane> cuts = clippings == null ? new List<Plane>() : clippings.Select(x => IfcObjectPlacement.TransformPlane(x, toLocal)).ToList();
            setBody(profile, local, cuts, genData);
        }

        /// <summary>
        /// A product host gets a placement relative to its own placement. Any other host gets a
        /// standalone local placement built from the plane.
        /// </summary>
        private static IfcObjectPlacement placementAt(IfcObjectDefinition host, Plane plane, List<int> genData)
        {
            IfcProduct product = host as IfcProduct;
            return product != null ? product.LocalPlacementAt(plane, genData) : new IfcLocalPlacement(new IfcAxis2Placement3D(host.Database, plane, genData), genData);
        }
        /// <summary>
        /// Z along the first segment; Y is the orientation made normal to it, or world Z (world Y
        /// for a vertical axis) when the orientation is unset or parallel.
        /// </summary>
        private static Plane axisPlane(Point3d origin, Vector3d chord, Vector3d direction, Vector3d orientation)
        {
            // Z comes from the first segment. If that segment has zero length it comes from the
            // chord from the first to the last point instead.
            Vector3d z = direction;
            if (!z.Unitize())
            {
                z = chord;
                z.Unitize();
            }
            // Removes the part of the orientation that lies along z. Example: orientation (0,1,1)
            // with z = (0,0,1) leaves y = (0,1,0).
            Vector3d y = orientation.IsValid ? orientation - (orientation * z) * z : Vector3d.Zero;
            if (!y.Unitize())
            {
                // The fallback is world Z made normal to z, so a horizontal axis along X gets y =
                // (0,0,1). A vertical axis leaves nothing here and falls through to world Y.
                y = Vector3d.ZAxis - z.Z * z;
                if (!y.Unitize())
                {
                    y = Vector3d.YAxis - z.Y * z;
                    y.Unitize();
                }
            }
            // With orthonormal y and z, x = y × z makes the plane's normal (x × y) equal to z, so
            // extrusions along the plane normal follow the segment.
            return new Plane(origin, Vector3d.CrossProduct(y, z), y);
        }
        /// <summary>
        /// Points along the curve, halving the spacing until each chord midpoint is within
        /// tolerance of the curve.
        /// </summary>
        private static List<Point3d> divide(Curve curve, double tol)
        {
            Interval domain = curve.Domain;
            // The segment count doubles through 4, 8, 16, 32 and 64, so the result holds at most
            // 65 points.
            for (int count = 4; ; count *= 2)
            {
                List<Point3d> points = new List<Point3d>();
                bool within = true;
                for (int i = 0; i <= count; i++)
                {
                    // Points are spaced evenly in the curve's parameter, not by arc length, so
                    // segment lengths follow the parameterization.
                    points.Add(curve.PointAt(domain.T0 + (domain.T1 - domain.T0) * i / count));
                    // After the first failing segment the remaining midpoints are not checked, but
                    // every point is still added.
                    if (i > 0 && within)
                    {
                        // Compares the curve at the parameter midpoint with the chord midpoint.
                        // For a quarter arc of radius 1000 sampled evenly by angle with tol 1, the
                        // deviations are about 19.2 at 4 segments, 4.8 at 8, 1.2 at 16 and 0.3 at
                        // 32, so 32 segments are returned.
                        Point3d mid = curve.PointAt(domain.T0 + (domain.T1 - domain.T0) * (i - 0.5) / count);
                        Point3d chord = new Point3d((points[i - 1].X + points[i].X) / 2, (points[i - 1].Y + points[i].Y) / 2, (points[i - 1].Z + points[i].Z) / 2);
                        within = mid.DistanceTo(chord) <= tol;
                    }
                }
                // At 64 segments the points are returned even if the tolerance is still exceeded.
                if (within || count >= 64)
                    return points;
            }
        }
        private void setProfileBody(IfcMaterialProfileSetUsage usage, List<Point3d> path)
        {
            // Takes the first non-null profile of the usage's profile set, or none when the usage
            // or its set is missing.
            IfcProfileDef profile = usage == null || usage.ForProfileSet == null ? null : usage.ForProfileSet.MaterialProfiles.Select(x => x.Profile).FirstOrDefault(x => x != null);
            // The usage is associated even when it supplies no profile, so the element can be
            // linked to a set without having a body.
            if (usage != null)
                usage.Associate(this);
            if (profile != null)
                setBody(profile, path, new List<Plane>(), null);
        }
        /// <summary>
        /// One extrusion per path segment in local coordinates, each clipped by every plane.
        /// </summary>
        private void setBody(IfcProfileDef profile, List<Point3d> path, List<Plane> clippings, List<int> genData)
        {
            List<IfcGeometricRepresentationItem> items = new List<IfcGeometricRepresentationItem>();
            double tol = mDatabase.Tolerance;
            // The path is expected in the element's local coordinates; each pair of neighbouring
            // points forms one segment.
            for (int i = 1; i < path.Count; i++)
            {
                Vector3d segment = path[i] - path[i - 1];
                double length = segment.Length;
                // Segments shorter than tolerance, such as those between repeated points, are
                // skipped. If all are skipped, no representation is set and any existing one
                // stays.
                if (length < tol)
                    continue;
                // Each segment gets its own position at its start point, with Z along the segment
                // and Y from the local Y axis. For the straight local path (0,0,0)-(0,0,L) this is
                // the identity frame, so the profile lies in the placement's XY plane.
                IfcBooleanOperand solid = new IfcExtrudedAreaSolid(profile, axisPlane(path[i - 1], segment, segment, Vector3d.YAxis), length, genData);
                foreach (Plane plane in clippings)
                {
                    // Each plane wraps the previous result, so n planes give n nested clipping
                    // results with the first plane innermost.
                    IfcBooleanClippingResult clipped = new IfcBooleanClippingResult(solid, new IfcHalfSpaceSolid(mDatabase, plane, false, genData));
                    // When genData is given, it collects the STEP ids of the created entities in
                    // creation order.
                    genData?.Add(clipped.StepId);
                    solid = clipped;
                }
                items.Add(solid as IfcGeometricRepresentationItem);
            }
            if (items.Count == 0)
                return;
            IfcShapeRepresentation body = new IfcShapeRepresentation(items);
            genData?.Add(body.StepId);
            // Replaces whatever representation the element had before.
            Representation = new IfcProductDefinitionShape(body);
            genData?.Add(Representation.StepId);
        }

        /// <summary>
        /// Finds the first bounded curve of the representation (returned) and the first swept
        /// solid, unwrapping clipping results whose cutting operands are collected; the plane is
        /// the solid's position.
        /// </summary>
        internal IfcBoundedCurve FindAxisAndSolid(ref Plane plane, ref IfcSweptAreaSolid solid, List<IfcBooleanOperand> operands)
        {
            IfcBoundedCurve curve = null;
            // Without a representation the ref arguments are left exactly as passed in.
            if (mRepresentation == null)
                return null;
            foreach (IfcShapeModel model in mRepresentation.Representations)
            {
                foreach (IfcRepresentationItem item in model.Items)
                {
                    // Only the first bounded curve across all representations is kept; later
                    // curves are ignored.
                    if (item is IfcBoundedCurve bounded)
                    {
                        if (curve == null)
                            curve = bounded;
                        continue;
                    }
                    IfcRepresentationItem current = item;
                    // Clipping chains are unwrapped for every item, so operands are collected from
                    // each wrapped item, outermost cut first, even after a solid has been found.
                    while (current is IfcBooleanClippingResult clipping)
                    {
                        operands.Add(clipping.SecondOperand);
                        current = clipping.FirstOperand as IfcRepresentationItem;
                    }
                    // A solid passed in as non-null is never replaced. The plane is updated only
                    // for an extruded solid that has a position; otherwise it keeps its incoming
                    // value.
                    if (solid == null && current is IfcSweptAreaSolid swept)
                    {
                        solid = swept;
                        if (swept is IfcExtrudedAreaSolid extruded && extruded.Position != null)
                            plane = extruded.Position.Plane();
                    }
                }
            }
            return curve;
        }
        /// <summary>
        /// Replaces the items of the body representation by the given item; with dispose set the
        /// old items no longer used elsewhere are disposed.
        /// </summary>
        internal void ReplaceBody(IfcGeometricRepresentationItem item, bool dispose)
        {
            // Prefers the representation identified as Body and falls back to the first one. A
            // representation with no shape models also falls through to building a new one below.
            IfcShapeModel body = mRepresentation == null ? null : (mRepresentation.Representations.FirstOrDefault(x => x.RepresentationIdentifier == "Body") ?? mRepresentation.Representations.FirstOrDefault());
            if (body == null)
            {
                // Any previous product shape is replaced by a new one holding just this item.
                Representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(item));
                return;
            }
            // Iterates over a copy because removing items changes the collection being enumerated.
            foreach (IfcRepresentationItem old in body.Items.ToList())
            {
                body.RemoveItem(old);
                // Checked after removal, so an item is disposed only if no other representation
                // still uses it.
                if (dispose && old.Representations.Count == 0)
                    old.Dispose(true);
            }
            body.AddItem(item);
            if (body is IfcShapeRepresentation shape)
                shape.setTypeFromItems();
        }
        /// <summary>
        /// Links an analysis member to this element.
        /// </summary>
        public void AddMember(IfcStructuralMember member) { new IfcRelAssignsToProduct(member, this); }

        /// <summary>
        /// The tag is the last field of this level, after all base attributes; ReadStepAttributes
        /// reads it at the same position.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + ParserSTEP.StringToString(mTag); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mTag = ParserSTEP.StripString(str, ref pos, len);
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            // XML uses the attribute name Tag, while JSON below uses the lowercase key tag.
            mTag = xmlAttribute(xml, "Tag");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (mTag != null)
                xml.SetAttribute("Tag", mTag);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mTag = jsonString(obj, "tag");
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mTag != null)
                obj["tag"] = mTag;
        }
    }

    [Serializable]
    public abstract class IfcElementComponent : IfcElement
    {
        protected IfcElementComponent() : base() { }
        protected IfcElementComponent(DatabaseIfc db, IfcElementComponent e, DuplicateOptions options) : base(db, e, options) { }
        protected IfcElementComponent(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
    }

    [Serializable]
    public abstract class IfcElementComponentType : IfcElementType
    {
        protected IfcElementComponentType() : base() { }
        protected IfcElementComponentType(DatabaseIfc db) : base(db) { }
        protected IfcElementComponentType(DatabaseIfc db, IfcElementComponentType e, DuplicateOptions options) : base(db, e, options) { }
    }

    [Serializable]
    public abstract class IfcBuiltElementType : IfcElementType
    {
        protected IfcBuiltElementType() : base() { }
        protected IfcBuiltElementType(DatabaseIfc db) : base(db) { }
        protected IfcBuiltElementType(DatabaseIfc db, IfcBuiltElementType e, DuplicateOptions options) : base(db, e, options) { }
        /// <summary>
        /// Associates the profile's set, made for it when it belongs to none.
        /// </summary>
        protected IfcBuiltElementType(string name, IfcMaterialProfile profile) : base(profile.Database)
        {
            // The name is set first so that a new set can take it. A profile that already belongs
            // to a set shares that whole set, including its other profiles.
            Name = name;
            (profile.ToMaterialProfileSet ?? new IfcMaterialProfileSet(name, profile)).Associate(this);
        }
    }

    /// <summary>
    /// PredefinedType exists on the occurrence from IFC4 and is written unset.
    /// </summary>
    [Serializable]
    public class IfcBeam : IfcBuiltElement
    {
        internal IfcBeam() : base() { }
        internal IfcBeam(DatabaseIfc db, IfcBeam b, DuplicateOptions options) : base(db, b, options) { }
        protected IfcBeam(IfcObjectDefinition host, IfcTypeProduct type, Line axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData) : base(host, type, axis, orientation, cardinal, clippings, genData) { }
        protected IfcBeam(IfcObjectDefinition host, IfcTypeProduct type, Arc axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData) : base(host, type, axis, orientation, cardinal, clippings, genData) { }
        public IfcBeam(IfcObjectDefinition host, IfcTypeProduct type, Curve axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, double tol, List<int> genData) : base(host, type, axis, orientation, cardinal, clippings, tol, genData) { }
        /// <summary>
        /// From IFC4 an extra field follows the element attributes; it is always written unset.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? "" : ",$"); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The field is read past and discarded, so a predefined type stored in a file is not
            // kept.
            if (release >= ReleaseVersion.IFC4)
                ParserSTEP.StripField(str, ref pos, len);
        }
    }

    /// <summary>
    /// Written as IFCBEAM before IFC4 and from IFC4X3, where the standard case does not exist.
    /// </summary>
    [Serializable]
    public class IfcBeamStandardCase : IfcBeam
    {
        internal IfcBeamStandardCase() : base() { }
        internal IfcBeamStandardCase(DatabaseIfc db, IfcBeamStandardCase b, DuplicateOptions options) : base(db, b, options) { }
        public IfcBeamStandardCase(IfcObjectDefinition host, IfcTypeProduct type, Line axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData) : base(host, type, axis, orientation, cardinal, clippings, genData) { }
        public IfcBeamStandardCase(IfcObjectDefinition host, IfcTypeProduct type, Arc axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData) : base(host, type, axis, orientation, cardinal, clippings, genData) { }
        /// <summary>
        /// Uses the MID cardinal point, no clippings and a fresh list for generated ids.
        /// </summary>
        public IfcBeamStandardCase(IfcBuilding host, IfcBeamType type, Line axis, Vector3d reference) : this(host, type, axis, reference, IfcCardinalPointReference.MID, null, new List<int>()) { }
        protected override string StepClassName(ReleaseVersion release) { return release < ReleaseVersion.IFC4 || release >= ReleaseVersion.IFC4X3 ? "IFCBEAM" : base.StepClassName(release); }
    }

    [Serializable]
    public class IfcColumn : IfcBuiltElement
    {
        internal IfcColumn() : base() { }
        internal IfcColumn(DatabaseIfc db, IfcColumn c, DuplicateOptions options) : base(db, c, options) { }
        protected IfcColumn(IfcObjectDefinition host, IfcTypeProduct type, Line axis, Vector3d orientation, IfcCardinalPointReference cardinal, List<Plane> clippings, List<int> genData) : base(host, type, axis, orientation, cardinal, clippings, genData) { }
        /// <summary>
        /// Same layout as the beam: one unset field appended from IFC4.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? "" : ",$"); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Any value in that field is skipped and not stored.
            if (release >= ReleaseVersion.IFC4)
                ParserSTEP.StripField(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcColumnStandardCase : IfcColumn
    {
        internal IfcColumnStandardCase() : base() { }
        internal IfcColumnStandardCase(DatabaseIfc db, IfcColumnStandardCase c, DuplicateOptions options) : base(db, c, options) { }
        /// <summary>
        /// Uses the MID cardinal point, no clippings and a fresh list for generated ids, with the
        /// line passed straight to the column's line constructor.
        /// </summary>
        public IfcColumnStandardCase(IfcBuilding host, IfcColumnType type, Line axis, Vector3d reference) : base(host, type, axis, reference, IfcCardinalPointReference.MID, null, new List<int>()) { }
        protected override string StepClassName(ReleaseVersion release) { return release < ReleaseVersion.IFC4 || release >= ReleaseVersion.IFC4X3 ? "IFCCOLUMN" : base.StepClassName(release); }
    }

    [Serializable]
    public class IfcMember : IfcBuiltElement
    {
        internal IfcMember() : base() { }
        internal IfcMember(DatabaseIfc db, IfcMember m, DuplicateOptions options) : base(db, m, options) { }
        /// <summary>
        /// An unset field is appended from IFC4 and skipped on reading, the same as for beam and
        /// column.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? "" : ",$"); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            if (release >= ReleaseVersion.IFC4)
                ParserSTEP.StripField(str, ref pos, len);
        }
    }

    /// <summary>
    /// PredefinedType is required before IFC4 and written NOTDEFINED there; ConstructionType is unset.
    /// </summary>
    [Serializable]
    public class IfcPile : IfcBuiltElement
    {
        internal IfcPile() : base() { }
        internal IfcPile(DatabaseIfc db, IfcPile p, DuplicateOptions options) : base(db, p, options) { }
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? ",.NOTDEFINED.,$" : ",$,$"); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Two fields are skipped in every release, matching the two written by
            // BuildStringSTEP; their values are not kept.
            ParserSTEP.StripField(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcBeamType : IfcBuiltElementType
    {
        /// <summary>
        /// NOTDEFINED is both the default and the fallback when text cannot be parsed.
        /// </summary>
        internal IfcBeamTypeEnum mPredefinedType = IfcBeamTypeEnum.NOTDEFINED;
        public IfcBeamTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = value; } }
        internal IfcBeamType() : base() { }
        protected override string PredefinedTypeText { get { return mPredefinedType.ToString(); } set { mPredefinedType = ParseEnum(value, IfcBeamTypeEnum.NOTDEFINED); } }
        internal IfcBeamType(DatabaseIfc db, IfcBeamType t, DuplicateOptions options) : base(db, t, options) { mPredefinedType = t.mPredefinedType; }
        public IfcBeamType(string name, IfcMaterialProfile profile, IfcBeamTypeEnum type) : base(name, profile) { mPredefinedType = type; }
        /// <summary>
        /// The predefined type is written in every release, unlike the occurrence classes above.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + EnumToString(mPredefinedType, false); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // An unrecognized or unset field reads back as NOTDEFINED.
            mPredefinedType = ParseEnum(ParserSTEP.StripField(str, ref pos, len), IfcBeamTypeEnum.NOTDEFINED);
        }
    }

    [Serializable]
    public class IfcColumnType : IfcBuiltElementType
    {
        internal IfcColumnTypeEnum mPredefinedType = IfcColumnTypeEnum.NOTDEFINED;
        public IfcColumnTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = value; } }
        internal IfcColumnType() : base() { }
        protected override string PredefinedTypeText { get { return mPredefinedType.ToString(); } set { mPredefinedType = ParseEnum(value, IfcColumnTypeEnum.NOTDEFINED); } }
        internal IfcColumnType(DatabaseIfc db, IfcColumnType t, DuplicateOptions options) : base(db, t, options) { mPredefinedType = t.mPredefinedType; }
        public IfcColumnType(string name, IfcMaterialProfile profile, IfcColumnTypeEnum type) : base(name, profile) { mPredefinedType = type; }
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + EnumToString(mPredefinedType, false); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPredefinedType = ParseEnum(ParserSTEP.StripField(str, ref pos, len), IfcColumnTypeEnum.NOTDEFINED);
        }
    }

    [Serializable]
    public class IfcMemberType : IfcBuiltElementType
    {
        internal IfcMemberTypeEnum mPredefinedType = IfcMemberTypeEnum.NOTDEFINED;
        public IfcMemberTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = value; } }
        internal IfcMemberType() : base() { }
        protected override string PredefinedTypeText { get { return mPredefinedType.ToString(); } set { mPredefinedType = ParseEnum(value, IfcMemberTypeEnum.NOTDEFINED); } }
        internal IfcMemberType(DatabaseIfc db, IfcMemberType t, DuplicateOptions options) : base(db, t, options) { mPredefinedType = t.mPredefinedType; }
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + EnumToString(mPredefinedType, false); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPredefinedType = ParseEnum(ParserSTEP.StripField(str, ref pos, len), IfcMemberTypeEnum.NOTDEFINED);
        }
    }

    /// <summary>
    /// AssemblyPlace is unset; PredefinedType is required before IFC4 and written NOTDEFINED there.
    /// </summary>
    [Serializable]
    public class IfcElementAssembly : IfcElement
    {
        internal IfcElementAssembly() : base() { }
        internal IfcElementAssembly(DatabaseIfc db, IfcElementAssembly a, DuplicateOptions options) : base(db, a, options) { }
        /// <summary>
        /// Before IFC4 the two fields are AssemblyPlace unset followed by NOTDEFINED; from IFC4
        /// both are unset.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? ",$,.NOTDEFINED." : ",$,$"); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Both fields are skipped in every release and nothing is stored.
            ParserSTEP.StripField(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
        }
    }

    /// <summary>
    /// NominalDiameter and NominalLength are unset, and from IFC4 PredefinedType too.
    /// </summary>
    [Serializable]
    public class IfcMechanicalFastener : IfcElementComponent
    {
        internal IfcMechanicalFastener() : base() { }
        internal IfcMechanicalFastener(DatabaseIfc db, IfcMechanicalFastener f, DuplicateOptions options) : base(db, f, options) { }
        public IfcMechanicalFastener(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
        /// <summary>
        /// Two unset fields before IFC4 and three from IFC4.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? ",$,$" : ",$,$,$"); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            ParserSTEP.StripField(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
            // The third field exists only from IFC4 and is skipped like the other two.
            if (release >= ReleaseVersion.IFC4)
                ParserSTEP.StripField(str, ref pos, len);
        }
    }

    /// <summary>
    /// PredefinedType is written from IFC4.
    /// </summary>
    [Serializable]
    public class IfcFastenerType : IfcElementComponentType
    {
        internal IfcFastenerTypeEnum mPredefinedType = IfcFastenerTypeEnum.NOTDEFINED;
        public IfcFastenerTypeEnum PredefinedType { get { return mPredefinedType; } set { mPredefinedType = value; } }
        internal IfcFastenerType() : base() { }
        protected override string PredefinedTypeText { get { return mPredefinedType.ToString(); } set { mPredefinedType = ParseEnum(value, IfcFastenerTypeEnum.NOTDEFINED); } }
        internal IfcFastenerType(DatabaseIfc db, IfcFastenerType t, DuplicateOptions options) : base(db, t, options) { mPredefinedType = t.mPredefinedType; }
        public IfcFastenerType(DatabaseIfc db, string name, IfcFastenerTypeEnum type) : base(db) { Name = name; mPredefinedType = type; }
        /// <summary>
        /// Before IFC4 no field is appended, so the type's value is not written for those releases.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + (release < ReleaseVersion.IFC4 ? "" : "," + EnumToString(mPredefinedType, false)); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Before IFC4 nothing is read, so a type loaded from such a file keeps NOTDEFINED.
            if (release >= ReleaseVersion.IFC4)
                mPredefinedType = ParseEnum(ParserSTEP.StripField(str, ref pos, len), IfcFastenerTypeEnum.NOTDEFINED);
        }
    }
}
