/*
 * Models products with their placement, shape and spatial host, along with the placements, shape
 * representations and contexts they refer to. A product registers itself in its placement's
 * mPlacesObject through the ObjectPlacement setter. Through setHost it is either contained by a
 * spatial structure element or aggregated by another host, and it holds a product definition shape
 * whose representations keep two-way links to their items via AddItem and RemoveItem. Local
 * placements nest through PlacementRelTo, and GlobalPlane folds that chain into one world plane,
 * which LocalPlacementAt and LocalToGlobal rely on. Each class writes its STEP attributes after
 * its base class, in the order its ReadStepAttributes strips them.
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
    public abstract class IfcProduct : IfcObject
    {
        /// <summary>
        /// Assign through ObjectPlacement so the placement's mPlacesObject list stays in step with
        /// this field.
        /// </summary>
        internal IfcObjectPlacement mObjectPlacement = null;
        internal IfcProductDefinitionShape mRepresentation = null;
        /// <summary>
        /// The containment relation holding this product, set by
        /// IfcSpatialStructureElement.AddElement and read by HostProduct and DisposeWorker.
        /// </summary>
        internal IfcRelContainedInSpatialStructure mContainedInStructure = null;
        public IfcObjectPlacement ObjectPlacement
        {
            get { return mObjectPlacement; }
            set
            {
                // Detaching from the old placement first lets DisposeWorker tell afterwards
                // whether that placement still places anything.
                if (mObjectPlacement != null)
                    mObjectPlacement.mPlacesObject.Remove(this);
                mObjectPlacement = value;
                // The Contains check keeps the product listed once even when the same placement is
                // assigned again.
                if (value != null && !value.mPlacesObject.Contains(this))
                    value.mPlacesObject.Add(this);
            }
        }
        /// <summary>
        /// Unlike ObjectPlacement, this has no back-link, so the shape may be shared among products
        /// without any bookkeeping.
        /// </summary>
        public IfcProductDefinitionShape Representation { get { return mRepresentation; } set { mRepresentation = value; } }

        protected IfcProduct() : base() { }
        protected IfcProduct(DatabaseIfc db) : base(db) { }
        /// <summary>
        /// Placement and representation are copied only with DuplicateDownstream.
        /// </summary>
        protected IfcProduct(DatabaseIfc db, IfcProduct e, DuplicateOptions options) : base(db, e, options)
        {
            if (options.DuplicateDownstream)
            {
                // Uses the setter so the duplicated placement lists this copy in its
                // mPlacesObject.
                ObjectPlacement = db.Factory.Duplicate(e.mObjectPlacement, options);
                mRepresentation = db.Factory.Duplicate(e.mRepresentation, options);
            }
        }
        protected IfcProduct(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host.Database)
        {
            ObjectPlacement = placement;
            mRepresentation = representation;
            // Hosting runs last, after placement and representation are set.
            setHost(host);
        }

        /// <summary>
        /// A spatial structure contains the product; any other host aggregates it.
        /// </summary>
        internal void setHost(IfcObjectDefinition host)
        {
            if (host == null || host == this)
                return;
            // Example: a building given a wall contains it, but a building given another spatial
            // structure element aggregates it instead.
            if (host is IfcSpatialStructureElement spatial && !(this is IfcSpatialStructureElement))
                spatial.AddElement(this);
            else
                host.AddAggregated(this);
        }
        /// <summary>
        /// The product this one is contained in or is a part of, or null.
        /// </summary>
        internal IfcProduct HostProduct()
        {
            // Containment wins over decomposition when both are present.
            if (mContainedInStructure != null)
                return mContainedInStructure.mRelatingStructure;
            // Returns null when the relating object of the decomposition is not a product.
            return mDecomposes == null ? null : mDecomposes.mRelatingObject as IfcProduct;
        }
        /// <summary>
        /// A placement at the global plane, relative to this product's placement.
        /// </summary>
        internal IfcObjectPlacement LocalPlacementAt(Plane plane, List<int> genData)
        {
            // With no placement of its own, the new placement is absolute at the given plane.
            if (mObjectPlacement == null)
                return new IfcLocalPlacement(new IfcAxis2Placement3D(mDatabase, plane, genData), genData);
            // Re-expresses the world plane in the coordinates of the product's current global
            // plane, so the new placement, stacked on the existing one, ends up at the requested
            // world position.
            Plane local = IfcObjectPlacement.TransformPlane(plane, Transform.ChangeBasis(Plane.WorldXY, mObjectPlacement.GlobalPlane()));
            // genData, when not null, collects the step ids of the new entities.
            return new IfcLocalPlacement(mObjectPlacement, new IfcAxis2Placement3D(mDatabase, local, genData), genData);
        }
        /// <summary>
        /// From the product's local coordinates to global ones.
        /// </summary>
        internal Transform LocalToGlobal()
        {
            // Without a placement the product's local coordinates already are world coordinates.
            return mObjectPlacement == null ? Transform.Identity : Transform.ChangeBasis(mObjectPlacement.GlobalPlane(), Plane.WorldXY);
        }

        /// <summary>
        /// With children the representation and a placement placing nothing else go too.
        /// </summary>
        protected override bool DisposeWorker(bool children)
        {
            // Always leaves the containment relation, even without children, so the relation does
            // not keep a reference to a disposed product.
            if (mContainedInStructure != null)
                mContainedInStructure.mRelatedElements.Remove(this);
            IfcObjectPlacement placement = mObjectPlacement;
            // The setter removes this product from the placement's mPlacesObject before the count
            // check below. Without that step this product would still be counted and the placement
            // would never be disposed.
            ObjectPlacement = null;
            if (children)
            {
                // A placement still placing other products is kept.
                if (placement != null && placement.mPlacesObject.Count == 0)
                    placement.Dispose(true);
                if (mRepresentation != null)
                    mRepresentation.Dispose(true);
            }
            return base.DisposeWorker(children);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Placement and representation follow the base attributes. ReadStepAttributes must
            // strip them in this same order.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.LinkToString(mObjectPlacement) + "," + ParserSTEP.LinkToString(mRepresentation);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Goes through the setter so a parsed product is registered with its placement.
            ObjectPlacement = Lookup<IfcObjectPlacement>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mRepresentation = Lookup<IfcProductDefinitionShape>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            ObjectPlacement = xmlLink<IfcObjectPlacement>(xml, "ObjectPlacement");
            mRepresentation = xmlLink<IfcProductDefinitionShape>(xml, "Representation");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            setXmlLink(xml, "ObjectPlacement", mObjectPlacement, processed);
            setXmlLink(xml, "Representation", mRepresentation, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            ObjectPlacement = jsonLink<IfcObjectPlacement>(obj, "objectPlacement");
            mRepresentation = jsonLink<IfcProductDefinitionShape>(obj, "representation");
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mObjectPlacement != null)
                obj["objectPlacement"] = mObjectPlacement.getJson(this, options);
            if (mRepresentation != null)
                obj["representation"] = mRepresentation.getJson(this, options);
        }
    }

    [Serializable]
    public abstract class IfcObjectPlacement : BaseClassIfc
    {
        /// <summary>
        /// The products using this placement. It is kept by IfcProduct.ObjectPlacement and read by
        /// IfcProduct.DisposeWorker to decide whether the placement may go.
        /// </summary>
        internal List<IfcProduct> mPlacesObject = new List<IfcProduct>();
        protected IfcObjectPlacement() : base() { }
        protected IfcObjectPlacement(DatabaseIfc db) : base(db) { }
        protected IfcObjectPlacement(DatabaseIfc db, IfcObjectPlacement p, DuplicateOptions options) : base(db, p) { }
        /// <summary>
        /// The placement's axes as a plane in world coordinates.
        /// </summary>
        internal abstract Plane GlobalPlane();
        internal static Plane TransformPlane(Plane plane, Transform transform)
        {
            // Moves the origin and the tips of both axes as points, then rebuilds the axes from
            // the moved points. Example: origin (1,0,0) with x axis (1,0,0) under a move of
            // (0,0,5) becomes origin (1,0,5), tip (2,0,5), axis (1,0,0).
            Point3d origin = plane.Origin, x = plane.Origin + plane.XAxis, y = plane.Origin + plane.YAxis;
            origin.Transform(transform);
            x.Transform(transform);
            y.Transform(transform);
            return new Plane(origin, x - origin, y - origin);
        }
    }

    [Serializable]
    public class IfcLocalPlacement : IfcObjectPlacement
    {
        internal IfcObjectPlacement mPlacementRelTo = null;
        internal IfcAxis2Placement mRelativePlacement = null;
        public IfcObjectPlacement PlacementRelTo { get { return mPlacementRelTo; } }
        public IfcAxis2Placement RelativePlacement { get { return mRelativePlacement; } }
        internal IfcLocalPlacement() : base() { }
        internal IfcLocalPlacement(DatabaseIfc db, IfcLocalPlacement p, DuplicateOptions options) : base(db, p, options)
        {
            // Within one database the parent placement is shared by reference. Across databases it
            // is duplicated too, so the copy never points into the source database.
            mPlacementRelTo = p.mDatabase == db ? p.mPlacementRelTo : db.Factory.Duplicate(p.mPlacementRelTo, options);
            mRelativePlacement = db.Factory.Duplicate(p.mRelativePlacement as BaseClassIfc, options) as IfcAxis2Placement;
        }
        /// <summary>
        /// No parent is set, so this placement is absolute.
        /// </summary>
        public IfcLocalPlacement(IfcAxis2Placement placement) : base((placement as BaseClassIfc).Database) { mRelativePlacement = placement; }
        public IfcLocalPlacement(IfcAxis2Placement3D placement, List<int> genData) : this(null, placement, genData) { }
        internal IfcLocalPlacement(IfcObjectPlacement relativeTo, IfcAxis2Placement3D placement, List<int> genData) : base(placement.Database)
        {
            mPlacementRelTo = relativeTo;
            mRelativePlacement = placement;
            // genData, when not null, gets this placement's step id appended.
            genData?.Add(StepId);
        }
        internal override Plane GlobalPlane()
        {
            // A relative placement that is neither 3D nor 2D counts as the world XY plane.
            Plane plane = mRelativePlacement is IfcAxis2Placement3D p3 ? p3.Plane() : (mRelativePlacement is IfcAxis2Placement2D p2 ? p2.Plane() : Plane.WorldXY);
            // Recurses up the PlacementRelTo chain. Example: a parent whose global plane is world
            // XY moved to (0,0,10), with a relative plane at the origin, yields a global origin at
            // (0,0,10).
            return mPlacementRelTo == null ? plane : TransformPlane(plane, Transform.ChangeBasis(mPlacementRelTo.GlobalPlane(), Plane.WorldXY));
        }
        protected override bool DisposeWorker(bool children)
        {
            // The axis placement is disposed only if the factory does not report it as shared, so
            // placements reused elsewhere stay.
            if (children && mRelativePlacement is BaseClassIfc placement && !mDatabase.Factory.IsShared(placement))
                placement.Dispose(true);
            return base.DisposeWorker(children);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Parent link first, then relative placement, matching the order ReadStepAttributes
            // strips them.
            return ParserSTEP.LinkToString(mPlacementRelTo) + "," + ParserSTEP.LinkToString(mRelativePlacement as BaseClassIfc);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mPlacementRelTo = Lookup<IfcObjectPlacement>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            // Anything found that is not an IfcAxis2Placement becomes null through the as cast.
            mRelativePlacement = Lookup<BaseClassIfc>(dictionary, ParserSTEP.StripLink(str, ref pos, len)) as IfcAxis2Placement;
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mPlacementRelTo = xmlLink<IfcObjectPlacement>(xml, "PlacementRelTo");
            mRelativePlacement = xmlLink<BaseClassIfc>(xml, "RelativePlacement") as IfcAxis2Placement;
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            setXmlLink(xml, "PlacementRelTo", mPlacementRelTo, processed);
            setXmlLink(xml, "RelativePlacement", mRelativePlacement as BaseClassIfc, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mPlacementRelTo = jsonLink<IfcObjectPlacement>(obj, "placementRelTo");
            mRelativePlacement = jsonLink<BaseClassIfc>(obj, "relativePlacement") as IfcAxis2Placement;
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mPlacementRelTo != null)
                obj["placementRelTo"] = mPlacementRelTo.getJson(this, options);
            if (mRelativePlacement is BaseClassIfc placement)
                obj["relativePlacement"] = placement.getJson(this, options);
        }
    }

    [Serializable]
    public class IfcProductDefinitionShape : BaseClassIfc
    {
        internal string mName = null, mDescription = null;
        /// <summary>
        /// Every STEP, XML and JSON read replaces this list with a new one rather than adding to
        /// it.
        /// </summary>
        internal List<IfcShapeModel> mRepresentations = new List<IfcShapeModel>();
        public List<IfcShapeModel> Representations { get { return mRepresentations; } }
        internal IfcProductDefinitionShape() : base() { }
        internal IfcProductDefinitionShape(DatabaseIfc db, IfcProductDefinitionShape s, DuplicateOptions options) : base(db, s)
        {
            mName = s.mName;
            mDescription = s.mDescription;
            mRepresentations.AddRange(s.mRepresentations.Select(x => db.Factory.Duplicate(x, options)));
        }
        public IfcProductDefinitionShape(IfcShapeModel representation) : base(representation.Database) { mRepresentations.Add(representation); }
        internal static IfcProductDefinitionShape FromItem(IfcGeometricRepresentationItem item, List<int> genData)
        {
            // Builds a single-item shape representation, then a product definition shape around
            // it. Both step ids go to genData when it is not null.
            IfcShapeRepresentation representation = new IfcShapeRepresentation(item);
            genData?.Add(representation.StepId);
            IfcProductDefinitionShape shape = new IfcProductDefinitionShape(representation);
            genData?.Add(shape.StepId);
            return shape;
        }
        /// <summary>
        /// Each item that optimizes is replaced by its results; true when anything changed.
        /// </summary>
        internal bool OptimizeItems(IfcRepresentationItem.GeometryOptimizeOptions options)
        {
            bool changed = false;
            foreach (IfcShapeModel model in mRepresentations)
            {
                // Iterates over a snapshot because the loop removes and adds items on the model.
                foreach (IfcRepresentationItem item in model.Items.ToList())
                {
                    List<IfcRepresentationItem> optimized = item.OptimizeGeometry(options);
                    // An item returning null or an empty list is kept as it is.
                    if (optimized == null || optimized.Count == 0)
                        continue;
                    model.RemoveItem(item);
                    foreach (IfcRepresentationItem result in optimized)
                        model.AddItem(result);
                    changed = true;
                }
                // changed carries over between models. Once one model has changed, every later
                // shape representation also has its type recomputed from its first item.
                if (changed && model is IfcShapeRepresentation shape)
                    shape.setTypeFromItems();
            }
            return changed;
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            // Adds each representation's extraction to whatever the base class found.
            foreach (IfcShapeModel model in mRepresentations)
                result.AddRange(model.Extract<T>());
            return result;
        }
        protected override bool DisposeWorker(bool children)
        {
            if (children)
                foreach (IfcShapeModel model in mRepresentations.ToList())
                    model.Dispose(true);
            return base.DisposeWorker(children);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.ListLinksToString(mRepresentations);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len);
            mDescription = ParserSTEP.StripString(str, ref pos, len);
            // Replaces the list, so any representations added before reading are dropped.
            mRepresentations = Lookup<IfcShapeModel>(dictionary, ParserSTEP.StripListLink(str, ref pos, len));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mName = xmlAttribute(xml, "Name");
            mDescription = xmlAttribute(xml, "Description");
            mRepresentations = xmlLinks<IfcShapeModel>(xml, "Representations");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (mName != null)
                xml.SetAttribute("Name", mName);
            if (mDescription != null)
                xml.SetAttribute("Description", mDescription);
            setXmlLinks(xml, "Representations", mRepresentations, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mName = jsonString(obj, "name");
            mDescription = jsonString(obj, "description");
            mRepresentations = jsonLinks<IfcShapeModel>(obj, "representations");
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mName != null)
                obj["name"] = mName;
            if (mDescription != null)
                obj["description"] = mDescription;
            obj["representations"] = jsonArray(mRepresentations, this, options);
        }
    }

    [Serializable]
    public abstract class IfcRepresentationContext : BaseClassIfc
    {
        /// <summary>
        /// Null values are written to STEP through StringToString, the same path that handles the
        /// optional strings elsewhere.
        /// </summary>
        internal string mContextIdentifier = null, mContextType = null;
        protected IfcRepresentationContext() : base() { }
        protected IfcRepresentationContext(DatabaseIfc db) : base(db) { }
        protected override string BuildStringSTEP(ReleaseVersion release) { return ParserSTEP.StringToString(mContextIdentifier) + "," + ParserSTEP.StringToString(mContextType); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mContextIdentifier = ParserSTEP.StripString(str, ref pos, len);
            mContextType = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcGeometricRepresentationContext : IfcRepresentationContext
    {
        /// <summary>
        /// Defaults to 3 for new contexts, but a missing or unparsable dimension in XML or JSON
        /// leaves it at 0, since TryParse assigns 0 on failure.
        /// </summary>
        internal int mCoordinateSpaceDimension = 3;
        /// <summary>
        /// NaN marks precision as absent: it is written as an optional double and left out of XML
        /// and JSON.
        /// </summary>
        internal double mPrecision = double.NaN;
        internal IfcAxis2Placement mWorldCoordinateSystem = null;
        public IfcAxis2Placement WorldCoordinateSystem { get { return mWorldCoordinateSystem; } }
        internal IfcGeometricRepresentationContext() : base() { }
        internal IfcGeometricRepresentationContext(DatabaseIfc db, int dimension, IfcAxis2Placement worldCoordinateSystem) : base(db)
        {
            mContextType = "Model";
            mCoordinateSpaceDimension = dimension;
            // Precision comes from the database tolerance at construction time.
            mPrecision = db.Tolerance;
            mWorldCoordinateSystem = worldCoordinateSystem;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Four attributes follow the base ones, and the last is always written as unset;
            // ReadStepAttributes strips only the first three of these.
            return base.BuildStringSTEP(release) + "," + mCoordinateSpaceDimension + "," + ParserSTEP.DoubleOptionalToString(mPrecision) + "," + ParserSTEP.LinkToString(mWorldCoordinateSystem as BaseClassIfc) + ",$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mCoordinateSpaceDimension = ParserSTEP.StripInt(str, ref pos, len);
            mPrecision = ParserSTEP.StripDouble(str, ref pos, len);
            mWorldCoordinateSystem = Lookup<BaseClassIfc>(dictionary, ParserSTEP.StripLink(str, ref pos, len)) as IfcAxis2Placement;
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mContextIdentifier = xmlAttribute(xml, "ContextIdentifier");
            mContextType = xmlAttribute(xml, "ContextType");
            // Runs even when the attribute is missing, in which case the dimension becomes 0.
            int.TryParse(xmlAttribute(xml, "CoordinateSpaceDimension"), out mCoordinateSpaceDimension);
            mPrecision = ParserSTEP.ParseDouble(xmlAttribute(xml, "Precision") ?? "");
            mWorldCoordinateSystem = xmlLink<BaseClassIfc>(xml, "WorldCoordinateSystem") as IfcAxis2Placement;
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (mContextIdentifier != null)
                xml.SetAttribute("ContextIdentifier", mContextIdentifier);
            if (mContextType != null)
                xml.SetAttribute("ContextType", mContextType);
            xml.SetAttribute("CoordinateSpaceDimension", mCoordinateSpaceDimension.ToString());
            if (!double.IsNaN(mPrecision))
                xml.SetAttribute("Precision", ParserSTEP.DoubleToString(mPrecision));
            setXmlLink(xml, "WorldCoordinateSystem", mWorldCoordinateSystem as BaseClassIfc, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mContextIdentifier = jsonString(obj, "contextIdentifier");
            mContextType = jsonString(obj, "contextType");
            int.TryParse(jsonString(obj, "coordinateSpaceDimension"), out mCoordinateSpaceDimension);
            mPrecision = ParserSTEP.ParseDouble(jsonString(obj, "precision") ?? "");
            mWorldCoordinateSystem = jsonLink<BaseClassIfc>(obj, "worldCoordinateSystem") as IfcAxis2Placement;
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mContextIdentifier != null)
                obj["contextIdentifier"] = mContextIdentifier;
            if (mContextType != null)
                obj["contextType"] = mContextType;
            obj["coordinateSpaceDimension"] = mCoordinateSpaceDimension;
            if (!double.IsNaN(mPrecision))
                obj["precision"] = mPrecision;
            if (mWorldCoordinateSystem is BaseClassIfc wcs)
                obj["worldCoordinateSystem"] = wcs.getJson(this, options);
        }
    }

    [Serializable]
    public abstract class IfcRepresentation : BaseClassIfc
    {
        /// <summary>
        /// New representations take the factory's geometric context. Duplicates also take the
        /// target database's context rather than copying the source one.
        /// </summary>
        internal IfcRepresentationContext mContextOfItems = null;
        internal string mRepresentationIdentifier = null, mRepresentationType = null;
        /// <summary>
        /// Change items only through AddItem and RemoveItem so each item's Representations
        /// back-list stays in step.
        /// </summary>
        internal SET<IfcRepresentationItem> mItems = new SET<IfcRepresentationItem>();
        public SET<IfcRepresentationItem> Items { get { return mItems; } }
        public string RepresentationIdentifier { get { return mRepresentationIdentifier; } set { mRepresentationIdentifier = value; } }
        public string RepresentationType { get { return mRepresentationType; } set { mRepresentationType = value; } }
        protected IfcRepresentation() : base() { }
        protected IfcRepresentation(DatabaseIfc db) : base(db) { mContextOfItems = db.Factory.GeometricContext; }
        protected IfcRepresentation(DatabaseIfc db, IfcRepresentation r, DuplicateOptions options) : base(db, r)
        {
            mContextOfItems = db.Factory.GeometricContext;
            mRepresentationIdentifier = r.mRepresentationIdentifier;
            mRepresentationType = r.mRepresentationType;
            foreach (IfcRepresentationItem item in r.mItems)
                AddItem(item.DuplicateItem(db, options));
        }
        internal void AddItem(IfcRepresentationItem item)
        {
            // Null and already-present items are ignored.
            if (item == null || mItems.Contains(item))
                return;
            mItems.Add(item);
            // Only shape models are recorded in an item's Representations list.
            if (this is IfcShapeModel shape)
                item.Representations.Add(shape);
        }
        internal void RemoveItem(IfcRepresentationItem item)
        {
            mItems.Remove(item);
            if (this is IfcShapeModel shape)
                item.Representations.Remove(shape);
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            foreach (IfcRepresentationItem item in mItems)
                result.AddRange(item.Extract<T>());
            return result;
        }
        protected override bool DisposeWorker(bool children)
        {
            // Works on a snapshot because RemoveItem changes mItems during the loop.
            foreach (IfcRepresentationItem item in mItems.ToList())
            {
                // Removing first means this representation no longer counts as a user. An item
                // still used by another representation keeps a non-zero count and survives.
                RemoveItem(item);
                if (children && item.Representations.Count == 0)
                    item.Dispose(true);
            }
            return base.DisposeWorker(children);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Context, identifier, type and items, in the order ReadStepAttributes reads them
            // back.
            return ParserSTEP.LinkToString(mContextOfItems) + "," + ParserSTEP.StringToString(mRepresentationIdentifier) + "," + ParserSTEP.StringToString(mRepresentationType) + "," + ParserSTEP.ListLinksToString(mItems);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mContextOfItems = Lookup<IfcRepresentationContext>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mRepresentationIdentifier = ParserSTEP.StripString(str, ref pos, len);
            mRepresentationType = ParserSTEP.StripString(str, ref pos, len);
            // Goes through AddItem so parsed items get their back-link to this representation.
            foreach (IfcRepresentationItem item in Lookup<IfcRepresentationItem>(dictionary, ParserSTEP.StripListLink(str, ref pos, len)))
                AddItem(item);
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mContextOfItems = xmlLink<IfcRepresentationContext>(xml, "ContextOfItems");
            mRepresentationIdentifier = xmlAttribute(xml, "RepresentationIdentifier");
            mRepresentationType = xmlAttribute(xml, "RepresentationType");
            foreach (IfcRepresentationItem item in xmlLinks<IfcRepresentationItem>(xml, "Items"))
                AddItem(item);
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            setXmlLink(xml, "ContextOfItems", mContextOfItems, processed);
            if (mRepresentationIdentifier != null)
                xml.SetAttribute("RepresentationIdentifier", mRepresentationIdentifier);
            if (mRepresentationType != null)
                xml.SetAttribute("RepresentationType", mRepresentationType);
            setXmlLinks(xml, "Items", mItems, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mContextOfItems = jsonLink<IfcRepresentationContext>(obj, "contextOfItems");
            mRepresentationIdentifier = jsonString(obj, "representationIdentifier");
            mRepresentationType = jsonString(obj, "representationType");
            foreach (IfcRepresentationItem item in jsonLinks<IfcRepresentationItem>(obj, "items"))
                AddItem(item);
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mContextOfItems != null)
                obj["contextOfItems"] = mContextOfItems.getJson(this, options);
            if (mRepresentationIdentifier != null)
                obj["representationIdentifier"] = mRepresentationIdentifier;
            if (mRepresentationType != null)
                obj["representationType"] = mRepresentationType;
            obj["items"] = jsonArray(mItems, this, options);
        }
    }

    [Serializable]
    public abstract class IfcShapeModel : IfcRepresentation
    {
        protected IfcShapeModel() : base() { }
        protected IfcShapeModel(DatabaseIfc db) : base(db) { }
        protected IfcShapeModel(DatabaseIfc db, IfcShapeModel s, DuplicateOptions options) : base(db, s, options) { }
    }

    [Serializable]
    public class IfcShapeRepresentation : IfcShapeModel
    {
        internal IfcShapeRepresentation() : base() { }
        internal IfcShapeRepresentation(DatabaseIfc db, IfcShapeRepresentation s, DuplicateOptions options) : base(db, s, options) { }
        public IfcShapeRepresentation(IfcGeometricRepresentationItem item) : this(new IfcGeometricRepresentationItem[] { item }) { }
        internal IfcShapeRepresentation(IEnumerable<IfcGeometricRepresentationItem> items) : base(items.First().Database)
        {
            foreach (IfcGeometricRepresentationItem item in items)
                AddItem(item);
            setTypeFromItems();
        }
        /// <summary>
        /// Identifier and type follow the kind of the first item.
        /// </summary>
        internal void setTypeFromItems()
        {
            // Only the first item decides, and checks run in order with the first match winning.
            // An empty representation gives a null item, matches nothing and ends as Body with
            // SolidModel.
            IfcRepresentationItem item = mItems.FirstOrDefault();
            // Set before the checks; only bounding boxes and curves replace it.
            mRepresentationIdentifier = "Body";
            if (item is IfcExtrudedAreaSolid || item is IfcSurfaceOfLinearExtrusion)
                mRepresentationType = "SweptSolid";
            else if (item is IfcBooleanClippingResult)
                mRepresentationType = "Clipping";
            else if (item is IfcFacetedBrep)
                mRepresentationType = "Brep";
            else if (item is IfcTessellatedFaceSet)
                mRepresentationType = "Tessellation";
            else if (item is IfcShellBasedSurfaceModel || item is IfcFaceBasedSurfaceModel)
                mRepresentationType = "SurfaceModel";
            else if (item is IfcGeometricCurveSet)
                mRepresentationType = "GeometricCurveSet";
            else if (item is IfcGeometricSet)
                mRepresentationType = "GeometricSet";
            else if (item is IfcMappedItem)
                mRepresentationType = "MappedRepresentation";
            else if (item is IfcBoundingBox)
            {
                mRepresentationIdentifier = "Box";
                mRepresentationType = "BoundingBox";
            }
            else if (item is IfcCurve)
            {
                mRepresentationIdentifier = "Axis";
                mRepresentationType = "Curve3D";
            }
            else
                mRepresentationType = "SolidModel";
        }
    }

    [Serializable]
    public class IfcTopologyRepresentation : IfcShapeModel
    {
        internal IfcTopologyRepresentation() : base() { }
        internal IfcTopologyRepresentation(DatabaseIfc db, IfcTopologyRepresentation s, DuplicateOptions options) : base(db, s, options) { }
        public IfcTopologyRepresentation(IfcTopologicalRepresentationItem item) : base(item.Database)
        {
            mRepresentationIdentifier = "Reference";
            // Anything that is neither a vertex point nor a face is labelled Edge.
            mRepresentationType = item is IfcVertexPoint ? "Vertex" : (item is IfcFace ? "Face" : "Edge");
            AddItem(item);
        }
    }

    [Serializable]
    public abstract class IfcSpatialStructureElement : IfcProduct
    {
        internal string mLongName = null;
        /// <summary>
        /// AddElement reuses the first relation in this list and creates one only when the list is
        /// empty.
        /// </summary>
        internal List<IfcRelContainedInSpatialStructure> mContainsElements = new List<IfcRelContainedInSpatialStructure>();
        public string LongName { get { return mLongName; } set { mLongName = value; } }
        protected IfcSpatialStructureElement() : base() { }
        protected IfcSpatialStructureElement(DatabaseIfc db, string name) : base(db)
        {
            Name = name;
            // New spatial elements start with a placement on the factory's XY plane placement.
            ObjectPlacement = new IfcLocalPlacement(db.Factory.XYPlanePlacement);
        }
        internal void AddElement(IfcProduct product)
        {
            // A product sits in one spatial structure at a time, so it leaves its previous
            // relation before joining this one.
            if (product.mContainedInStructure != null)
                product.mContainedInStructure.mRelatedElements.Remove(product);
            IfcRelContainedInSpatialStructure contains = mContainsElements.FirstOrDefault() ?? new IfcRelContainedInSpatialStructure(this);
            contains.mRelatedElements.Add(product);
            // Set directly on the field, so IfcProduct.DisposeWorker and HostProduct find this
            // relation later.
            product.mContainedInStructure = contains;
        }
        /// <summary>
        /// LongName and CompositionType (always ELEMENT).
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return base.BuildStringSTEP(release) + "," + ParserSTEP.StringToString(mLongName) + ",.ELEMENT."; }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mLongName = ParserSTEP.StripString(str, ref pos, len);
            // The composition type is skipped on read, because writing always emits ELEMENT.
            ParserSTEP.StripField(str, ref pos, len);
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mLongName = xmlAttribute(xml, "LongName");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            if (mLongName != null)
                xml.SetAttribute("LongName", mLongName);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mLongName = jsonString(obj, "longName");
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mLongName != null)
                obj["longName"] = mLongName;
        }
    }

    [Serializable]
    public class IfcBuilding : IfcSpatialStructureElement
    {
        /// <summary>
        /// NaN means unset; both are written as optional doubles.
        /// </summary>
        internal double mElevationOfRefHeight = double.NaN, mElevationOfTerrain = double.NaN;
        /// <summary>
        /// Cached per building and not serialized, so it lives only for this instance.
        /// </summary>
        private IfcStructuralAnalysisModel mAnalysisModel = null;
        internal IfcBuilding() : base() { }
        public IfcBuilding(DatabaseIfc db, string name) : base(db, name) { }
        /// <summary>
        /// One analysis model per building, named after it and servicing it.
        /// </summary>
        public IfcStructuralAnalysisModel CreateOrFindStructAnalysisModel()
        {
            if (mAnalysisModel == null)
                mAnalysisModel = new IfcStructuralAnalysisModel(this, Name);
            return mAnalysisModel;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The final attribute is always written as unset, and ReadStepAttributes skips it with
            // StripField.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.DoubleOptionalToString(mElevationOfRefHeight) + "," + ParserSTEP.DoubleOptionalToString(mElevationOfTerrain) + ",$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mElevationOfRefHeight = ParserSTEP.StripDouble(str, ref pos, len);
            mElevationOfTerrain = ParserSTEP.StripDouble(str, ref pos, len);
            ParserSTEP.StripField(str, ref pos, len);
        }
    }

    [Serializable]
    public partial class IfcProject : IfcObjectDefinition
    {
        internal string mObjectType = null, mLongName = null, mPhase = null;
        internal List<IfcRepresentationContext> mRepresentationContexts = new List<IfcRepresentationContext>();
        internal IfcUnitAssignment mUnitsInContext = null;
        internal IfcRelDeclares mDeclares = null;
        public string LongName { get { return mLongName; } set { mLongName = value; } }
        public IfcUnitAssignment UnitsInContext { get { return mUnitsInContext; } set { mUnitsInContext = value; } }
        internal IfcProject() : base() { }
        /// <summary>
        /// The project aggregates the building and becomes the database's project.
        /// </summary>
        public IfcProject(IfcBuilding host, string name) : base(host.Database)
        {
            Name = name;
            // The database's project is replaced by this one at construction.
            mDatabase.Project = this;
            // Registers the factory's geometric context, so the project lists the same context
            // that new representations use.
            mRepresentationContexts.Add(mDatabase.Factory.GeometricContext);
            AddAggregated(host);
        }
        public IfcProject(IfcBuilding host, string name, IfcUnitAssignment.Length length) : this(host, name)
        {
            mUnitsInContext = new IfcUnitAssignment(mDatabase, length);
        }
        /// <summary>
        /// Declares a type or other definition in the project (IFC4 onwards).
        /// </summary>
        public void AddDeclared(IfcObjectDefinition definition)
        {
            // The declares relation is created on first use and reused afterwards.
            if (mDeclares == null)
                mDeclares = new IfcRelDeclares(this);
            // Repeated definitions are ignored.
            if (!mDeclares.mRelatedDefinitions.Contains(definition))
                mDeclares.mRelatedDefinitions.Add(definition);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Five attributes follow the base ones, in the same order ReadStepAttributes strips
            // them.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.StringToString(mObjectType) + "," + ParserSTEP.StringToString(mLongName) + "," + ParserSTEP.StringToString(mPhase)
                + "," + ParserSTEP.ListLinksToString(mRepresentationContexts) + "," + ParserSTEP.LinkToString(mUnitsInContext);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mObjectType = ParserSTEP.StripString(str, ref pos, len);
            mLongName = ParserSTEP.StripString(str, ref pos, len);
            mPhase = ParserSTEP.StripString(str, ref pos, len);
            // Replaces the list, so the context added by the constructor is not kept when reading.
            mRepresentationContexts = Lookup<IfcRepresentationContext>(dictionary, ParserSTEP.StripListLink(str, ref pos, len));
            mUnitsInContext = Lookup<IfcUnitAssignment>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
        internal override void ParseXml(XmlElement xml)
        {
            base.ParseXml(xml);
            mObjectType = xmlAttribute(xml, "ObjectType");
            mLongName = xmlAttribute(xml, "LongName");
            mPhase = xmlAttribute(xml, "Phase");
            mRepresentationContexts = xmlLinks<IfcRepresentationContext>(xml, "RepresentationContexts");
            mUnitsInContext = xmlLink<IfcUnitAssignment>(xml, "UnitsInContext");
        }
        internal override void WriteXml(XmlElement xml, BaseClassIfc host, Dictionary<string, XmlElement> processed)
        {
            base.WriteXml(xml, host, processed);
            // Only attributes with non-null values are written.
            foreach (Tuple<string, string> attribute in new Tuple<string, string>[] { Tuple.Create("ObjectType", mObjectType), Tuple.Create("LongName", mLongName), Tuple.Create("Phase", mPhase) })
                if (attribute.Item2 != null)
                    xml.SetAttribute(attribute.Item1, attribute.Item2);
            setXmlLinks(xml, "RepresentationContexts", mRepresentationContexts, processed);
            setXmlLink(xml, "UnitsInContext", mUnitsInContext, processed);
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            mObjectType = jsonString(obj, "objectType");
            mLongName = jsonString(obj, "longName");
            mPhase = jsonString(obj, "phase");
            mRepresentationContexts = jsonLinks<IfcRepresentationContext>(obj, "representationContexts");
            mUnitsInContext = jsonLink<IfcUnitAssignment>(obj, "unitsInContext");
        }
        protected override void setJSON(JObject obj, BaseClassIfc host, SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            if (mObjectType != null)
                obj["objectType"] = mObjectType;
            if (mLongName != null)
                obj["longName"] = mLongName;
            if (mPhase != null)
                obj["phase"] = mPhase;
            obj["representationContexts"] = jsonArray(mRepresentationContexts, this, options);
            if (mUnitsInContext != null)
                obj["unitsInContext"] = mUnitsInContext.getJson(this, options);
        }
    }

    [Serializable]
    public class IfcGridAxis : BaseClassIfc
    {
        internal string mAxisTag = null;
        internal IfcCurve mAxisCurve = null;
        /// <summary>
        /// Defaults to true when a grid axis is created without the full constructor.
        /// </summary>
        internal bool mSameSense = true;
        public string AxisTag { get { return mAxisTag; } }
        public IfcCurve AxisCurve { get { return mAxisCurve; } }
        public bool SameSense { get { return mSameSense; } }
        internal IfcGridAxis() : base() { }
        public IfcGridAxis(string tag, IfcCurve curve, bool sameSense) : base(curve.Database)
        {
            mAxisTag = tag;
            mAxisCurve = curve;
            mSameSense = sameSense;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Tag, curve and sense, the order ReadStepAttributes reads them back.
            return ParserSTEP.StringToString(mAxisTag) + "," + ParserSTEP.LinkToString(mAxisCurve) + "," + ParserSTEP.BoolToString(mSameSense);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mAxisTag = ParserSTEP.StripString(str, ref pos, len);
            mAxisCurve = Lookup<IfcCurve>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mSameSense = ParserSTEP.StripBool(str, ref pos, len);
        }
    }
}
