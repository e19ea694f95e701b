/*
 * Defines the abstract base for IFC representation items: an item's links to its presentation
 * layer and its style, the default ways of copying, comparing, serialising, optimising and
 * transforming an item, and the option classes that steer geometry work. Parsing from JSON or XML
 * links an item to its layer by adding it to the layer's AssignedItems, and links it to its style
 * by assigning the style's Item. Writing does the reverse. Subclasses plug into the virtual hooks
 * DuplicateWorker, OptimizeGeometryWorker, GenerateBrep, GenerateGeometry and getMeshWorker. Each
 * hook returns null by default, and the public entry points treat that null as "not handled".
 * ApplyTransform and ConvertToTessellated share the nested PointTransformer and PointIndexer
 * helpers, which key IFC points by StepId so that a point shared by several faces is moved or
 * indexed only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviNia.Ifc
{
   /// <summary>
   /// 
   /// IfcRepresentationItem
   /// 
   /// </summary>
   /// <remarks>
   ///  Representation Schema:
   ///  IfcRepresentationItem is an abstract entity to represent whether representation data related to one of the concrete representation classes defined in the representation schema:
   ///  - a geometric representation item (defined in the IfcGeometryResource)
   ///  - a curve style font (defined in the IfcPresentationAppearanceResource)
   ///  - an annotation fill area occurrence (defined in the IfcAnnotationResource)
   ///  - a symbol item (defined in the IfcRepresentationResource)
   ///  - a topology item (defined in the IfcTopologyResource)
   ///  Geometry schema:
   ///  IfcRepresentationItem is the generalization of possible sources of geometrical representation. The most wide spread one is geometry.
   /// </remarks>
   [System.Serializable]	
   public abstract partial class IfcRepresentationItem : BaseClassIfc, IfcLayeredItem //IFC4 ABSTRACT SUPERTYPE
   {    /// <summary>
        /// REVERSE  or INVERSE LayeredOn) : SET (0:?) OF IfcPresentationLayerAssignment;    
        /// </summary>
      internal IfcPresentationLayerAssignment mLayerAssignment = null;
      /// <summary>
      /// REVERSE  or INVERSE StyledByItem) : SET (0:1) OF IfcStyledItem;    
      /// </summary>
      internal IfcStyledItem mStyledByItem = null;
      /// <summary>
      /// IfcPresentationLayerAssignment
      /// </summary>
      public IfcPresentationLayerAssignment LayerAssignment { get { return mLayerAssignment; } set { mLayerAssignment = value; } }
      /// <summary>
      /// The setter does not write mStyledByItem for a non-null value; it assigns this item to
      /// value.Item instead. Only null clears the field directly.
      /// </summary>
      public IfcStyledItem StyledByItem { get { return mStyledByItem; } set { if(value!=null) value.Item = this; else mStyledByItem=null; } }
      /// <summary>
      /// Set of shape models that this item belongs to; nothing in this class adds to or removes
      /// from it.
      /// </summary>
      internal HashSet<IfcShapeModel> Representations => mRepresents; HashSet<IfcShapeModel> mRepresents = new HashSet<IfcShapeModel>();

      /// <summary>
      /// DB Constructor - do not use
      /// </summary>
      protected IfcRepresentationItem() : base()
      {}
      /// <summary>
      /// Copy constructor used when duplicating into database db. With DuplicatePresentationStyling
      /// set, the source item's layer assignment and style are duplicated as well and attached to
      /// the new item; otherwise the copy has neither.
      /// </summary>
      protected IfcRepresentationItem(DatabaseIfc db,IfcRepresentationItem i,DuplicateOptions options) : base(db,i)
      {
         // Layer and style copies are only made on request, so a plain geometry duplicate carries
         // no presentation.
         if(options.DuplicatePresentationStyling)
         {
            // The layer is duplicated with DuplicateDownstream false, so its other assigned items
            // are not copied with it; this item is then added to the copy's AssignedItems.
            if(i.mLayerAssignment != null)
               db.Factory.Duplicate(i.mLayerAssignment, new DuplicateOptions(db.Tolerance) { DuplicateDownstream = false }).AssignedItems.Add(this);
            // The duplicated styled item is pointed at this new item through its Item property.
            if(i.mStyledByItem != null)
               db.Factory.Duplicate(i.mStyledByItem).Item = this;
         }
      }
      /// <summary>
      /// Creates a new item registered in db, with no layer or style.
      /// </summary>
      protected IfcRepresentationItem(DatabaseIfc db) : base(db) { }
      #region GetHashCode 
      /// <summary>
      /// Two items are equivalent only if both are representation items and their styles match,
      /// then the base comparison decides.
      /// </summary>
      internal override bool IsEquivalentTo(BaseClassIfc item, double tolerance)
      {
         IfcRepresentationItem other = item as IfcRepresentationItem;

         // A non-representation item, including null, is never equivalent.
         if(other == null)
            return false;
         // Styles must be both absent or both present and equivalent within tolerance; one present
         // and one absent fails at once.
         if(mStyledByItem != null)
         {
            if(other.mStyledByItem == null || !mStyledByItem.IsEquivalentTo(other.mStyledByItem, tolerance))
               return false;
         }
         else if(other.mStyledByItem != null)
            return false;

         // Style checks pass, so the rest of the comparison is left to the base class.
         return base.IsEquivalentTo(item, tolerance);
      }
      #endregion
      /// <summary>
      /// Tries the subclass's DuplicateWorker first; if that gives an item, the style is copied
      /// onto it here. Otherwise the generic factory duplicate with options is returned.
      /// </summary>
      internal IfcRepresentationItem DuplicateItem(DatabaseIfc db, DuplicateOptions options)
      {
         // DuplicateWorker returns null unless a subclass overrides it, so most items take the
         // factory path below.
         IfcRepresentationItem duplicate = DuplicateWorker(db, options);
         if (duplicate != null)
         {
            // Only the style is copied on this path; a layer assignment is not.
            if (mStyledByItem != null)
               db.Factory.Duplicate(mStyledByItem).Item = duplicate;
            return duplicate;
         }
         // The factory path applies the full DuplicateOptions, including any presentation styling
         // that the copy constructor handles.
         return db.Factory.Duplicate(this, options);
      }
      /// <summary>
      /// Override hook; returning null hands duplication back to the factory in DuplicateItem.
      /// </summary>
      protected virtual IfcRepresentationItem DuplicateWorker(DatabaseIfc db, DuplicateOptions options) { return null; }
      #region JSON
      /// <summary>
      /// Reads base fields first, then links this item to every layer assignment in the named array
      /// and to the styled item in the named object.
      /// </summary>
      internal override void ParseJSON(Newtonsoft.Json.Linq.JObject jsonObject)
      {
         base.ParseJSON(jsonObject);
         // Each parsed layer assignment gets this item added to its AssignedItems, rather than
         // this item storing the layer itself.
         foreach (IfcPresentationLayerAssignment i in Database.ExtractJArray<IfcPresentationLayerAssignment>(jsonObject.GetValue(ResourceStringLoader.Lookup(44914), System.StringComparison.InvariantCultureIgnoreCase) as Newtonsoft.Json.Linq.JArray))
            i.AssignedItems.Add(this);

         // A missing key or a non-object value gives null here, and the style link is then
         // skipped.
         Newtonsoft.Json.Linq.JObject jsonItem = jsonObject.GetValue(ResourceStringLoader.Lookup(44897), System.StringComparison.InvariantCultureIgnoreCase) as Newtonsoft.Json.Linq.JObject;
         // The style is attached through the StyledByItem setter, which sets this item as the
         // style's Item.
         if (jsonItem != null)
            StyledByItem = Database.ParseJObject<IfcStyledItem>(jsonItem);
      }
      /// <summary>
      /// Writes the layer as a one-element array and the style as a nested object, using the same
      /// keys ParseJSON reads. Absent links are omitted.
      /// </summary>
      protected override void setJSON(Newtonsoft.Json.Linq.JObject obj, BaseClassIfc host, BaseClassIfc.SetJsonOptions options)
      {
         // Base fields are written first so the link keys are added to the same object.
         base.setJSON(obj, host, options);
         // mLayerAssignment holds a single layer, so the array always has exactly one entry when
         // written.
         if (mLayerAssignment != null)
            obj[ResourceStringLoader.Lookup(44914)] = new Newtonsoft.Json.Linq.JArray(mLayerAssignment.getJson(this, options));
         // The style is serialised with this item as host, so it can write itself relative to the
         // item.
         if (mStyledByItem != null)
            obj[ResourceStringLoader.Lookup(44897)] = mStyledByItem.getJson(this, options);
      }
      #endregion
      #region Ifc
      /// <summary>
      /// Scans child elements for the two container names that WriteXml emits; every child inside a
      /// container is parsed and linked back to this item.
      /// </summary>
      internal override void ParseXml(System.Xml.XmlElement xmlElement)
      {
         // Base attributes and children are handled first; the loop below picks out only the two
         // link containers.
         base.ParseXml(xmlElement);
         // Children with any other name are ignored here.
         foreach (System.Xml.XmlNode xmlNode in xmlElement.ChildNodes)
         {
            string sName = xmlNode.Name;
            // Layer container: each inner element becomes a layer assignment that adds this item
            // to its AssignedItems; elements that fail to parse give null and are skipped.
            if (string.Compare(sName, ResourceStringLoader.Lookup(43452)) == 0)
            {
               foreach (System.Xml.XmlNode layerNode in xmlNode.ChildNodes)
               {
                  IfcPresentationLayerAssignment i = Database.ParseXml<IfcPresentationLayerAssignment>(layerNode as System.Xml.XmlElement);
                  if (i != null)
                     i.AssignedItems.Add(this);
               }
               // A matched container cannot match the style name as well, so the remaining test is
               // skipped.
               continue;
            }
            // Style container: each parsed styled item is pointed at this item. If several are
            // present, each assignment is made in turn.
            if (string.Compare(sName, ResourceStringLoader.Lookup(43395)) == 0)
            {
               foreach (System.Xml.XmlNode styleNode in xmlNode.ChildNodes)
               {
                  IfcStyledItem styled = Database.ParseXml<IfcStyledItem>(styleNode as System.Xml.XmlElement);
                  if (styled != null)
                     styled.Item = this;
               }
               continue;
            }
         }
      }
      /// <summary>
      /// Appends a container element for the layer and another for the style, each holding the
      /// linked entity serialised with this item as host.
      /// </summary>
      internal override void WriteXml(System.Xml.XmlElement xmlElement,BaseClassIfc host,Dictionary<string, System.Xml.XmlElement> dict)
      {
         // Base content is written before the link containers, so they follow it in the element.
         base.WriteXml(xmlElement, host, dict);
         // Only the single stored layer assignment is written, inside its container element.
         if (mLayerAssignment != null)
         {
            // The container is created in the same namespace as the rest of the document so that
            // ParseXml finds it by name.
            System.Xml.XmlElement xmlPresentationLayerAssignments = xmlElement.OwnerDocument.CreateElement(ResourceStringLoader.Lookup(43452), Database.mXmlNamespace);
            xmlElement.AppendChild(xmlPresentationLayerAssignments);
            // dict is passed through so the linked entity can reuse an element already written
            // elsewhere.
            xmlPresentationLayerAssignments.AppendChild(mLayerAssignment.getXML(xmlElement.OwnerDocument, "", this, dict));
         }
         if (mStyledByItem != null)
         {
            // The style container mirrors the layer one and uses the name ParseXml checks second.
            System.Xml.XmlElement xmlStyledByItem = xmlElement.OwnerDocument.CreateElement(ResourceStringLoader.Lookup(43395), Database.mXmlNamespace);
            xmlElement.AppendChild(xmlStyledByItem);
            xmlStyledByItem.AppendChild(mStyledByItem.getXML(xmlElement.OwnerDocument, "", this, dict));
         }
      }
      #endregion
      #region Geometry
      /// <summary>
      /// Default: the item stands for itself in any context; subclasses such as mapped items may
      /// return another item.
      /// </summary>
      internal virtual IfcRepresentationItem ResolveReference(IfcRoot.RootContext context) { return this; }
      /// <summary>
      /// Default: the item's own StepId; overrides may report the id of another entity.
      /// </summary>
      internal virtual int GetStepId() { return StepId; }
      /// <summary>
      /// Answers by running OptimizeGeometry and testing the result for null, so any entities that
      /// call creates, including new styled items and layer entries, are created here as well.
      /// </summary>
      internal virtual bool CanOptimize(GeometryOptimizeOptions options) { return OptimizeGeometry(options) != null; }
      /// <summary>
      /// Generates a Brep geometry representation 
      /// </summary>
      /// <returns> A Brep geometry representation of this IfcRepresentationItem owned Geometry</returns>
      public Rhino.Geometry.Brep GetBrep(GeometryGenerateOptions options) {
         // Filled in by ReadLicenseState and used as the start of the exception text.
         string message = "";
         // Geometry generation goes ahead only when the license state reads Valid; any other state
         // throws before GenerateBrep runs.
         if (LicenseManager.ReadLicenseState(ref message) != LicenseManager.LicenseState.Valid)
            throw new Exception(message + ResourceStringLoader.Lookup(43510) + MessageText.Contact + ResourceStringLoader.Lookup(43543));
         // Dispatches to the subclass's GenerateBrep, which returns null unless overridden.
         return GenerateBrep(options);
      }
      /// <summary>
      /// Public wrapper around GenerateGeometryList; the failure count is created locally and
      /// thrown away, so callers only see a null or a list.
      /// </summary>
      public List<Rhino.Geometry.GeometryBase> GetGeometry(GeometryGenerateOptions options) {  int failures = 0; return GenerateGeometryList(options, ref failures); }

      /// <summary>
      /// Builds replacement items that represent this one more compactly, copies this item's style
      /// and layer onto them, and returns them, or null when there is nothing better.
      /// </summary>
      internal virtual List<IfcRepresentationItem> OptimizeGeometry(GeometryOptimizeOptions options)
      {
         // Filled either by the cylinder case below or by the subclass worker.
         List<IfcRepresentationItem> list = new List<IfcRepresentationItem>();
         // Special case: a shell-based surface model with one shell made of one advanced face that
         // fits a cylinder is replaced by a circle profile extruded along the cylinder axis.
         if(this is IfcShellBasedSurfaceModel shellModel)
         {
            List<IfcShell> shells = shellModel.SbsmBoundary.ToList();
            if (shells.Count == 1)
            {
               // Exactly one face is required; several faces or a non-advanced face skip the
               // cylinder test.
               List<IfcFace> faces = shells[0].CfsFaces.ToList();
               if (faces.Count == 1 && faces[0] is IfcAdvancedFace face)
               {
                  // The box of the face bounds the search for a fitting cylinder within the
                  // deviation tolerance.
                  Rhino.Geometry.BoundingBox bb = face.GetBoundingBox(true, options.Tolerance);
                  Rhino.Geometry.Cylinder pipe = face.GetCylinder(bb, options.DeviationTolerance);
                  // An invalid cylinder means no fit, and the list stays empty.
                  if (pipe.IsValid)
                  {
                     // Radius, base plane and total height of the fitted cylinder give the circle
                     // profile, its placement and the extrusion depth.
                     list.Add(new IfcSurfaceOfLinearExtrusion(new IfcCircleProfileDef(Database, "", pipe.Radius), new IfcAxis2Placement3D(Database, pipe.BasePlane), pipe.TotalHeight));
                  }
               }
            }
         }
         // No cylinder replacement, so the faceted-type filter and the subclass worker decide.
         if (list.Count == 0)
         {
            // Unless OptimizeFaceted is set, the four faceted kinds below are never optimised and
            // the method returns null for them.
            if(!options.OptimizeFaceted)
            {
               if (this is IfcShellBasedSurfaceModel)
                  return null;
               if (this is IfcFacetedBrep)
                  return null;
               if (this is IfcFaceBasedSurfaceModel)
                  return null;
               if (this is IfcTessellatedFaceSet)
                  return null;
            }
            // Subclass hook; the default returns null, which the check below turns into a null
            // result.
            list = OptimizeGeometryWorker(options);
         }
         // A null or empty list means "no optimisation", and in that case no styling or layer
         // changes are made.
         if (list == null || list.Count == 0)
            return null;
         // Each replacement gets a new styled item with the same styles and name as this one, so
         // it looks the same when drawn.
         if (mStyledByItem != null)
         {
            foreach (IfcRepresentationItem i in list)
            {
               IfcStyledItem styled = new IfcStyledItem(i, mStyledByItem.Styles);
               styled.Name = mStyledByItem.Name;
            }
         }
         // The replacements join this item's layer, so layer visibility keeps covering them.
         if (mLayerAssignment != null)
            mLayerAssignment.AssignedItems.AddRange(list);
         return list;
      }

      /// <summary>
      /// Override hook returning the optimised items; null means none.
      /// </summary>
      internal virtual List<IfcRepresentationItem> OptimizeGeometryWorker(GeometryOptimizeOptions options)
 {
         return null;
      }
      /// <summary>
      /// Disposing with children also disposes the style; in both cases this item is removed from
      /// its layer's assigned items.
      /// </summary>
      protected override bool DisposeWorker(bool children)
      {
         if (children)
         {
            // The style belongs to this item, so it is only disposed when children are disposed
            // too.
            if (mStyledByItem != null)
               mStyledByItem.Dispose(children);
         }
         // Always unhooked from the layer, so the layer does not keep a reference to a disposed
         // item.
         if (mLayerAssignment != null)
            mLayerAssignment.mAssignedItems.Remove(this);
         // Base disposal runs last, after the links have been released.
         return base.DisposeWorker(children);
      }
      /// <summary>
      /// Converts faces bounded by poly loops into a tessellated face set: a triangulated set if
      /// every face is one triangle, otherwise a polygonal set. Any bound that is not a poly loop
      /// gives null.
      /// </summary>
      protected IfcTessellatedFaceSet ConvertToTessellated(IEnumerable<IfcFace> faces, IfcLogicalEnum closed, double tol)
      {
         DatabaseIfc db = Database;
         // Merges points by StepId and by location within tol, giving 1-based indices shared by
         // both passes below.
         PointIndexer xyz = new PointIndexer(tol);
         List<Tuple<int, int, int>> indices = new List<Tuple<int, int, int>>();
         // First pass: assumes all faces are triangles and falls back as soon as one is not.
         foreach (IfcFace face in faces)
         {
            // A face with holes cannot be a plain triangle, so the triangle attempt is abandoned
            // by nulling indices.
            if (face.Bounds.Count > 1)
            {
               indices = null;
               break;
            }
            IfcPolyLoop loop = face.Bounds.First().Bound as IfcPolyLoop;
            if (loop == null)
               return null;
            List<IfcCartesianPoint> coords = loop.Polygon;
            // Only loops of exactly three points count as triangles; a quad switches to the
            // polygonal path.
            if (coords.Count != 3)
            {
               indices = null;
               break;
            }
            IfcCartesianPoint pt0 = coords[0], pt1 = coords[1], pt2 = coords[2];
            int i0 = xyz.GetOrAddIndex(pt0), i1 = xyz.GetOrAddIndex(pt1), i2 = xyz.GetOrAddIndex(pt2);
            // Triangles collapsed by merged points, e.g. indices 4, 4, 7, are dropped rather than
            // written.
            if (i0 == i1 || i1 == i2 || i2 == i0)
               continue;
            indices.Add(new Tuple<int, int, int>(i0, i1, i2));
         }
         // indices stays non-null only if every face was a triangle.
         if (indices != null)
         {
            // All triangles were degenerate, so there is nothing to write.
            if (indices.Count == 0)
               return null;
            // The merged point list becomes the coordinates; closed is passed through as given.
            return new IfcTriangulatedFaceSet(new IfcCartesianPointList3D(db, xyz.points), indices) { mClosed = closed };
         }
         // Second pass: faces become indexed polygons, with inner bounds as voids.
         List<IfcIndexedPolygonalFace> polygonalFaces = new List<IfcIndexedPolygonalFace>();
         foreach (IfcFace face in faces)
         {
            // loops[0] is taken as the outer bound and the rest as voids.
            List<IfcFaceBound> loops = face.GetBounds();
            List<int> outer = new List<int>();
            IfcPolyLoop loop = loops[0].Bound as IfcPolyLoop;
            if (loop == null)
               return null;

            // Consecutive points that merge to the same index are collapsed, e.g. 3, 3, 5, 8
            // becomes 3, 5, 8.
            int? prev = null;
            foreach (IfcCartesianPoint pt in loop.Polygon)
            {
               int index = xyz.GetOrAddIndex(pt);
               if (prev == null || index != prev.Value)
               {
                  outer.Add(index);
                  prev = index;
               }
            }
            // Faces whose outer loop yields no index at all are skipped.
            if (outer.Count < 1)
               continue;
            // A loop written closed, ending on its first point, is opened by dropping the repeat,
            // e.g. 3, 5, 8, 3 becomes 3, 5, 8.
            if (outer[0] == outer[outer.Count - 1])
               outer.RemoveAt(outer.Count - 1);
            // Fewer than three distinct indices is not a polygon, so the face is skipped.
            if (outer.Count < 3)
               continue;

            int numLoops = loops.Count;
            // One bound gives a plain polygonal face; more bounds give a face with voids.
            if (numLoops == 1)
               polygonalFaces.Add(new IfcIndexedPolygonalFace(db, outer));
            else
            {
               List<List<int>> inner = new List<List<int>>();
               // Inner loops keep every point as indexed, with no collapsing or reopening.
               for (int i = 1; i < numLoops; i++)
               {
                  List<int> innerLoop = new List<int>();
                  IfcPolyLoop innerPoly = loops[i].Bound as IfcPolyLoop;
                  // A non-poly-loop void aborts the whole conversion with null.
                  if (innerPoly == null)
                     return null;
                  foreach (IfcCartesianPoint pt in innerPoly.Polygon)
                  {
                     int index = xyz.GetOrAddIndex(pt);
                     innerLoop.Add(index);
                  }
                  inner.Add(innerLoop);
               }
               polygonalFaces.Add(new IfcIndexedPolygonalFaceWithVoids(db, outer, inner));
            }
         }
         // The shared indexer holds every point seen in both passes, and they become the
         // coordinate list.
         return new IfcPolygonalFaceSet(new IfcCartesianPointList3D(Database, xyz.points), polygonalFaces) { mClosed = closed };
      }

      /// <summary>
      /// True for a curve, a mapped item whose source items are all curve-based, or a geometric set
      /// whose elements are all curves; false otherwise.
      /// </summary>
      internal bool IsCurveBased()
      {
         if (this is IfcCurve) return true;
         // Recurses into the mapped representation; an empty item list counts as curve-based.
         if (this is IfcMappedItem mapped)
         {
            foreach (IfcRepresentationItem i in mapped.MappingSource.MappedRepresentation.Items)
            {
               if (!i.IsCurveBased())
                  return false;
            }
            return true;
         }
         // Set elements are tested directly as IfcCurve, with no recursion; an empty set returns
         // true.
         if (this is IfcGeometricSet set)
         {
            foreach (IfcGeometricSetSelect i in set.Elements)
            {
               if (!(i is IfcCurve))
                  return false;
            }
            return true;
         }
         return false;
      }
      /// <summary>
      /// Default geometry is the Brep, so a subclass that only overrides GenerateBrep still
      /// produces geometry.
      /// </summary>
      internal virtual Rhino.Geometry.GeometryBase GenerateGeometry(GeometryGenerateOptions options) { return GenerateBrep(options); }
      /// <summary>
      /// Returns null unless overridden, which callers treat as a failure.
      /// </summary>
      internal virtual Rhino.Geometry.Brep GenerateBrep(GeometryGenerateOptions options) { return null; }
      /// <summary>
      /// Wraps the single generated geometry in a list. A null result adds one to failures and
      /// returns null, not an empty list.
      /// </summary>
      internal virtual List<Rhino.Geometry.GeometryBase> GenerateGeometryList(GeometryGenerateOptions options, ref int failures)
      {
         Rhino.Geometry.GeometryBase g = GenerateGeometry(options);
         if (g != null)
            return new List<Rhino.Geometry.GeometryBase>() { g };
         // Failures accumulate across calls that share the counter, such as nested items.
         failures++;
         return null;
      }
      /// <summary>
      /// Tidies a generated mesh: repairs invalid n-gon data, removes unused vertices, aligns
      /// normals, turns inward-facing closed meshes outward, and optionally unwelds.
      /// </summary>
      protected Rhino.Geometry.Mesh adjustMesh(Rhino.Geometry.Mesh mesh, GeometryGenerateOptions options)
      {
         if (mesh != null)
         {
            // Invalid n-gon data can make a mesh fail validation, so it is cleared and validity is
            // tested again.
            if (!mesh.IsValid)
               mesh.Ngons.Clear();
            // Cleanup runs only on a mesh that is now valid; an invalid one is returned unchanged.
            if (mesh.IsValid)
            {
               mesh.Vertices.CullUnused();
               mesh.UnifyNormals();
               // SolidOrientation of -1 means a closed mesh faces inward, so faces and normals are
               // flipped.
               if(mesh.IsClosed && mesh.SolidOrientation()== -1)
                  mesh.Flip(true,true,true);
               // Edges sharper than this angle are split so shading shows creases; zero or less
               // skips unwelding.
               if (options.MeshUnweldAngleRadians > 0)
                  mesh.Unweld(options.MeshUnweldAngleRadians, false);
            }
         }
         return mesh;
      }
      /// <summary>
      /// Gets the subclass mesh and passes it through adjustMesh; null stays null.
      /// </summary>
      internal virtual Rhino.Geometry.Mesh GenerateMesh(GeometryGenerateOptions options)
      {
         Rhino.Geometry.Mesh mesh = getMeshWorker(options);
         if (mesh != null)
            return adjustMesh(mesh, options);
         return null;
      }
      /// <summary>
      /// Override hook; null means this item cannot mesh directly.
      /// </summary>
      protected virtual Rhino.Geometry.Mesh getMeshWorker(GeometryGenerateOptions options) { return null; }
      /// <summary>
      /// Meshes via the Brep: the meshing tolerance becomes the deviation tolerance, and the
      /// database supplies the distance and angle tolerances.
      /// </summary>
      internal Rhino.Geometry.Mesh ToMesh(Rhino.Geometry.MeshingParameters parameters)
      {
         // Database is dereferenced here, so this path needs the item to belong to a database.
         GeometryGenerateOptions opts = new GeometryGenerateOptions(parameters.Tolerance, Database.Tolerance, Database.ToleranceAngleRadians);
         // GetBrep applies the license check, so this can throw.
         Rhino.Geometry.Brep brep = GetBrep(opts);
         if (brep == null)
            return null;
         // Brep meshing returns one mesh per face, and these are joined into a single mesh.
         return MeshBuilder.CombineMeshes(Rhino.Geometry.Mesh.CreateFromBrep(brep, parameters));
      }
      /// <summary>
      /// Uses the database tolerance, or 0.00001 for an item with no database.
      /// </summary>
      public Rhino.Geometry.BoundingBox GetBoundingBox(bool accurate)
      {
         return GetBoundingBox(accurate, (Database == null ? 0.00001 : Database.Tolerance));
      }
      /// <summary>
      /// Bounding enclosing the entity.
      /// EXPRESS specification:
      /// *)
      /// FUNCTION BoundingBox
      /// (
      ///     Item : IfcRepresentationItem
      /// )
      /// :IfcBoundingBox;
      /// END_FUNCTION;
      /// (*
      /// </summary>
      /// <param name="accurate"></param>
      /// <param name="tol"></param>
      /// <returns></returns>
      public virtual Rhino.Geometry.BoundingBox GetBoundingBox(bool accurate, double tol)
      {
         // Starts empty, so an item that generates nothing returns BoundingBox.Empty.
         Rhino.Geometry.BoundingBox bb = Rhino.Geometry.BoundingBox.Empty;
         int failures = 0;
         // Tolerance serves as both deviation and distance tolerance; accurate is passed as
         // Precise so cheaper geometry can be built when it is false.
         List<Rhino.Geometry.GeometryBase> geometries = GenerateGeometryList(new GeometryGenerateOptions(tol,tol,(Database == null ? DatabaseIfc.DefaultToleranceAngleRadians : Database.ToleranceAngleRadians)) { Precise = accurate }, ref failures);
         if (geometries != null)
         {
            // The boxes of all generated pieces are unioned, e.g. boxes spanning x 0 to 1 and 2 to
            // 3 give one spanning 0 to 3.
            foreach (Rhino.Geometry.GeometryBase g in geometries)
               bb.Union(g.GetBoundingBox(accurate));
         }
         return bb;
      }
      /// <summary>
      /// Same as the other overload, but each box is measured in the coordinates of plane.
      /// </summary>
      public virtual Rhino.Geometry.BoundingBox GetBoundingBox(Rhino.Geometry.Plane plane, bool accurate, double tol)
      {
         int failures = 0;
         List<Rhino.Geometry.GeometryBase> geometries = GenerateGeometryList(new GeometryGenerateOptions(tol,tol,(Database == null ? DatabaseIfc.DefaultToleranceAngleRadians : Database.ToleranceAngleRadians)) { Precise = accurate }, ref failures);
         Rhino.Geometry.BoundingBox bb = Rhino.Geometry.BoundingBox.Empty;
         // With no geometry the box stays Empty.
         if (geometries != null && geometries.Count > 0)
         {
            foreach (Rhino.Geometry.GeometryBase g in geometries)
               bb.Union(g.GetBoundingBox(plane));
         }
         return bb;
      }
      #endregion
      /// <summary>
      /// Moves the item's geometry in place by the transformer's transform, dispatching on the
      /// concrete type. Unsupported types throw NotImplementedException.
      /// </summary>
      internal void ApplyTransform(PointTransformer transformer)
      {
         // Plane transforms use the default angle tolerance, not the database's.
         double angTol = DatabaseIfc.DefaultToleranceAngleRadians;
         // Both operands are transformed with the same transformer, so points they share move only
         // once.
         if (this is IfcBooleanClippingResult clipping)
         {
            (clipping.FirstOperand as IfcRepresentationItem).ApplyTransform(transformer);
            (clipping.SecondOperand as IfcRepresentationItem).ApplyTransform(transformer);
            return;
         }
         // Only the corner point is moved; the box's extents are left as they are.
         if (this is IfcBoundingBox box)
         {
            transformer.TransformPoint(box.Corner);
            return;
         }
         if (this is IfcCartesianPoint point)
         {
            transformer.TransformPoint(point);
            return;
         }
         // 2D coordinates are lifted to z = 0, transformed, and cut back to x and y, so any z
         // change from the transform is lost.
         if (this is IfcCartesianPointList2D list2d)
         {
            List<Tuple<double, double>> lst = new List<Tuple<double, double>>();
            foreach (Tuple<double, double> i in list2d.CoordList)
            {
               Rhino.Geometry.Point3d pt = new Rhino.Geometry.Point3d(i.Item1, i.Item2, 0);
               pt.Transform(transformer.transformation);
               lst.Add(new Tuple<double, double>(pt.X, pt.Y));
            }
            // Coordinates are replaced in place, keeping the list object and its StepId.
            list2d.CoordList.Clear();
            list2d.CoordList.AddRange(lst);
            return;
         }
         if (this is IfcCartesianPointList3D list3d)
         {
            List<Tuple<double, double, double>> lst = new List<Tuple<double, double, double>>();
            foreach (Tuple<double, double, double> i in list3d.CoordList)
            {
               Rhino.Geometry.Point3d pt = new Rhino.Geometry.Point3d(i.Item1, i.Item2, i.Item3);
               pt.Transform(transformer.transformation);
               lst.Add(new Tuple<double, double, double>(pt.X, pt.Y, pt.Z));
            }
            list3d.CoordList.Clear();
            list3d.CoordList.AddRange(lst);
            return;
         }
         // For face-based models every nested point is moved; TransformPoint skips points it has
         // already moved.
         if (this is IfcConnectedFaceSet || this is IfcFaceBasedSurfaceModel || this is IfcShellBasedSurfaceModel)
         {
            foreach (IfcCartesianPoint pt in Extract<IfcCartesianPoint>())
               transformer.TransformPoint(pt);
         }
         else if(this is IfcExtrudedAreaSolid extruded)
         {
            // t starts as the full transform; tp receives the transform that TransformPlane
            // reports.
            Rhino.Geometry.Transform t = transformer.transformation, tp=Rhino.Geometry.Transform.Unset;
            IfcAxis2Placement3D p3d = extruded.Position;
            // The position is replaced by a new placement entity, not edited in place.
            if(p3d != null)
            {
               Rhino.Geometry.Plane pln = ZenviNia.Geometry.BasicOpenNurbs.TransformPlane(p3d.Plane(),transformer.transformation,angTol,out tp);
               extruded.Position = new IfcAxis2Placement3D(Database, pln);
               // When a position exists, the profile is moved by tp, or left untouched if tp is
               // invalid.
               t= tp.IsValid ? tp : Rhino.Geometry.Transform.Unset;
            }
            // An Unset transform is invalid, so the profile is then not changed.
            if (t.IsValid)
            {
               PointTransformer profileTransformer = new PointTransformer(t);
               IfcProfileDef prof = extruded.SweptArea;
               // Parameterised profiles are moved by transforming their 2D placement; only the
               // origin's x and y and the x-axis are kept.
               if (prof is IfcParameterizedProfileDef parameterized)
               {
                  IfcAxis2Placement2D a2d = parameterized.Position;
                  // Without a placement the profile stays where it is and the method returns.
                  if (a2d == null)
                     return;
                  Rhino.Geometry.Plane pln = a2d.Plane();
                  tp = Rhino.Geometry.Transform.Unset;
                  Rhino.Geometry.Plane pln2 = ZenviNia.Geometry.BasicOpenNurbs.TransformPlane(pln, t, angTol, out tp);
                  parameterized.Position = new IfcAxis2Placement2D(Database, new Rhino.Geometry.Point2d(pln2.Origin.X, pln2.Origin.Y), new Rhino.Geometry.Vector2d(pln2.XAxis.X, pln2.XAxis.Y));
               }
               else if (prof is IfcArbitraryClosedProfileDef closed)
               {
                  // Arbitrary profiles move their curves with the profile transform, including
                  // every inner void curve.
                  closed.OuterCurve.ApplyTransform(profileTransformer);
                  if (closed is IfcArbitraryProfileDefWithVoids withVoids)
                  {
                     foreach (IfcCurve cv in withVoids.InnerCurves)
                        cv.ApplyTransform(profileTransformer);
                  }
               }
               else
                  throw new System.NotImplementedException("IfcExtrudedAreaSolid: " + prof.ToString());
            }
         }
         else if(this is IfcGeometricSet set)
         {
            // Each element is cast to a representation item and transformed recursively.
            foreach (var pt in set.Elements)
               (pt as IfcRepresentationItem).ApplyTransform(transformer);
         }
         else if (this is IfcHalfSpaceSolid halfSpace)
         {
            // A half space moves with its base surface; other half-space data is not touched here.
            halfSpace.BaseSurface.ApplyTransform(transformer);
         }
         else if(this is IfcIndexedPolyCurve polyCurve)
         {
            // The indexed curve's point list is transformed; segment indices stay valid.
            polyCurve.Points.ApplyTransform(transformer);
         }
         else if (this is IfcManifoldSolidBrep brep)
         {
            // Only the outer shell of the Brep is transformed.
            brep.Outer.ApplyTransform(transformer);
         }
         else if (this is IfcMappedItem mapped)
         {            
            // In RhinoCommon, t times mt applies mt first, so the existing mapping is done before
            // the new transform.
            Rhino.Geometry.Transform t = transformer.transformation;
            IfcCartesianTransformationOperator mt = mapped.MappingTarget;
            if (mt != null)
               t *= mt.Transform();
            // The combined transform becomes a new 3D operator that replaces the old mapping
            // target.
            mapped.MappingTarget = IfcCartesianTransformationOperator3D.FromTransform(Database,t,new List<int>());
         }
         else if (this is IfcPlane plane)
         {
            // The plane's placement is replaced by a new placement entity built from the
            // transformed plane.
            Rhino.Geometry.Transform tp = Rhino.Geometry.Transform.Unset;
            Rhino.Geometry.Plane pln = ZenviNia.Geometry.BasicOpenNurbs.TransformPlane(plane.Position.Plane(), transformer.transformation, angTol, out tp);
            plane.Position = new IfcAxis2Placement3D(Database, pln);
         }
         else if (this is IfcPolyline polyline)
         {
            // Polyline points go through TransformPoint, so points shared with other curves move
            // once.
            foreach (IfcCartesianPoint pt in polyline.Points)
               transformer.TransformPoint(pt);
         }
         else if (this is IfcTessellatedFaceSet tessellated)
         {
            // The shared coordinate list is moved once, even if several face sets use it.
            transformer.TransformPointList(tessellated.Coordinates);
         }
         else
            throw new NotImplementedException(ResourceStringLoader.Lookup(43686)); 
      }
      #region Classes
      /// <summary>
      /// Holds an enable flag and a distance tolerance, defaulting to 0.000001, within which points
      /// count as coincident.
      /// </summary>
      internal class ToleranceOptions
      {
         internal bool isEnabled;
         /// <summary>
         ///  tol - distance tolerance at which point are regarded coincident
         /// </summary>
         internal double tolerance = 0.000001;
         internal ToleranceOptions(double tolerance) { this.tolerance = tolerance; }
      }
      /// <summary>
      /// GeometryOptions class 
      /// This class has sub-classes GeometryOptimizeOptions, GeometryGenerateOptions and GeometryToIfcOptions
      /// </summary>
      public abstract class GeometryOptions
      {
         /// <summary>
         /// Tolerances and switches shared by optimisation, generation and conversion to IFC; the
         /// subclasses add their own settings and provide Clone.
         /// </summary>
         private double mDeviationTolerance = 0.1;
         private double mShortLineLength = 0;
         private double mTolerance = 0;

         private double mAngleTolerance = DatabaseIfc.DefaultToleranceAngleRadians;
         private bool mExtrusionFaceBased = false;
         protected bool mPermanentChange = false;
         private IfcProfileDef mNominatedProfile = null;
         /// <summary>
         /// NaN means no target extrusion depth has been set.
         /// </summary>
         private double mTargetExtrusionDepth = double.NaN;
         private int mMaxFacesFacetedAsBrep = 0;
         private bool mGenerateAdvancedBreps = false;
         private bool mForceVertical = false;
         private bool mTryToImproveAdvancedBreps = false;
         private double mMeshUnweldAngleRadians = 0.3839724354387525;
         internal System.Guid Identifier = System.Guid.Empty;
         private bool mIsEnabled = true;
         /// <summary>
         /// Maximum deviation allowed when geometry is approximated, such as fitting a cylinder.
         /// </summary>
         public double DeviationTolerance { get { return mDeviationTolerance; } set { mDeviationTolerance= value; } }
         public double AngleTolerance { get { return mAngleTolerance; } set { mAngleTolerance= value; } }
         public double ShortLineLength { get { return mShortLineLength; } set { mShortLineLength= value; } }
         public double Tolerance { get { return mTolerance; } set { mTolerance= value; } }
         public double TargetExtrusionDepth { get { return mTargetExtrusionDepth; } set { mTargetExtrusionDepth=value; } }
         public bool ExtrusionFaceBased { get { return mExtrusionFaceBased; } set { mExtrusionFaceBased = value; } }
         /// <summary>
         /// IfcProfileDef if set overrides all other logic and forces creation of an extrusion based on this profile
         /// </summary>
         public IfcProfileDef NominatedProfile { get { return mNominatedProfile; } set { if (value != null) mExtrusionFaceBased = false; mNominatedProfile = value; } }
         public int MaxFacesFacetedAsBrep { get { return mMaxFacesFacetedAsBrep; } set { mMaxFacesFacetedAsBrep = value; } }
         public double MeshUnweldAngleRadians { get { return mMeshUnweldAngleRadians; } set { mMeshUnweldAngleRadians=value; } }
         public bool GenerateAdvancedBreps { get { return mGenerateAdvancedBreps; } set { mGenerateAdvancedBreps=value; } }
         public bool ForceVertical { get { return mForceVertical; } set { mForceVertical=value; } }
         public bool TryToImproveAdvancedBreps { get { return mTryToImproveAdvancedBreps; } set { mTryToImproveAdvancedBreps=value; } }
         internal bool IsEnabled {get{return mIsEnabled;}set{mIsEnabled=value;}}         
         internal abstract GeometryOptions Clone(); 
         protected GeometryOptions() { }
         /// <summary>
         /// The short-line length is set to the deviation tolerance as well.
         /// </summary>
         protected GeometryOptions(double deviationTolerance, double tolerance, double angTolerance) { mDeviationTolerance = deviationTolerance; mTolerance=tolerance; mShortLineLength=deviationTolerance; mAngleTolerance = angTolerance; }
         /// <summary>
         /// Copies tolerances and the shared switches; MaxFacesFacetedAsBrep,
         /// TryToImproveAdvancedBreps, Identifier and IsEnabled are not among the copied fields, so
         /// a copy starts with their initial values.
         /// </summary>
         protected GeometryOptions(GeometryOptions options)
         {
            mTolerance = options.mTolerance;
            mDeviationTolerance = options.mDeviationTolerance;
            mAngleTolerance = options.mAngleTolerance;
            mShortLineLength = options.mShortLineLength;
            mExtrusionFaceBased = options.mExtrusionFaceBased;
            mPermanentChange = options.mPermanentChange;
            mTargetExtrusionDepth = options.mTargetExtrusionDepth;
            mNominatedProfile = options.mNominatedProfile;
            mGenerateAdvancedBreps = options.mGenerateAdvancedBreps;
            mForceVertical = options.mForceVertical;
            mMeshUnweldAngleRadians = options.mMeshUnweldAngleRadians;
         }
      }
      /// <summary>
      /// Adds three internal flags; the copy constructor copies only base settings, so Clone sets
      /// the flags itself.
      /// </summary>
      internal class GeometryOptionsWithFlags : GeometryOptions
      {
         private bool mFlagOne = false;
         private bool mFlagTwo = false;
         private bool mFlagThree = true;

         internal bool FlagOne { get { return mFlagOne; } set { mFlagOne = value; } }
         internal bool FlagTwo { get { return mFlagTwo; } set { mFlagTwo = value; } }
         internal bool FlagThree { get { return mFlagThree; } set { mFlagThree = value; } }
         internal GeometryOptionsWithFlags(double deviationTolerance, double tolerance, double angTolerance) : base(deviationTolerance, tolerance, angTolerance) { }
         public GeometryOptionsWithFlags(GeometryOptions options) : base(options) { }
         /// <summary>
         /// Flags are copied in the initializer because the copy constructor does not copy them.
         /// </summary>
         internal override GeometryOptions Clone() { return new GeometryOptionsWithFlags(this) { FlagOne = FlagOne, FlagTwo = FlagTwo, FlagThree = FlagThree }; }
      }
      /// <summary>
      /// Options for OptimizeGeometry; OptimizeFaceted lets faceted items be optimised.
      /// </summary>
      public class GeometryOptimizeOptions : GeometryOptions
      {
         private bool mOptimizeFaceted = false;
         internal bool isOptimizationForced;
         public bool OptimizeFaceted { get { return mOptimizeFaceted; } set { mOptimizeFaceted = value; } }
         public GeometryOptimizeOptions(DatabaseIfc db) : base(db.Tolerance, db.Tolerance, db.ToleranceAngleRadians) { }
         public GeometryOptimizeOptions(double deviationTolerance, double tolerance, double angTol) : base(deviationTolerance, tolerance, angTol) { }
         /// <summary>
         /// Only this overload copies OptimizeFaceted and isOptimizationForced; the GeometryOptions
         /// overload leaves them false.
         /// </summary>
         public GeometryOptimizeOptions(GeometryOptimizeOptions options) : base(options) { OptimizeFaceted = options.OptimizeFaceted; isOptimizationForced=options.isOptimizationForced; }
         public GeometryOptimizeOptions(GeometryOptions options) : base(options) { }
         /// <summary>
         /// this is statically a GeometryOptimizeOptions, so the overload that keeps the
         /// optimisation flags is chosen.
         /// </summary>
         internal override GeometryOptions Clone() { return new GeometryOptimizeOptions(this); }
      }
      /// <summary>
      /// Options for generating Rhino geometry from IFC items.
      /// </summary>
      public class GeometryGenerateOptions : GeometryOptions
      {
         private bool mConnectedFaceSetsAsMesh = false;
         /// <summary>
         /// True by default; the bounding-box methods set it from their accurate argument.
         /// </summary>
         private bool mPrecise = true;
         private bool mFixAndImproveGeometry = false;
         private IfcStyledItem.StyleOverrides mStyleOverrides;
         private bool mIgnoreUnsuccessfulBooleanDifference = false;
         internal IfcStyledItem.StyleOverrides StyleOverrides { get { return mStyleOverrides; } set { mStyleOverrides = value; } }
         public bool ConnectedFaceSetsAsMesh { get { return mConnectedFaceSetsAsMesh; } set { mConnectedFaceSetsAsMesh=value; } }
         public bool Precise { get { return mPrecise; } set { mPrecise=value; } }
         public bool FixAndImproveGeometry { get { return mFixAndImproveGeometry; } set { mFixAndImproveGeometry=value; } }
         public bool IgnoreUnsuccessfulBooleanDifference { get { return mIgnoreUnsuccessfulBooleanDifference; } set { mIgnoreUnsuccessfulBooleanDifference=value; } }
         #region Constructors
         public GeometryGenerateOptions(DatabaseIfc db) : base(db.Tolerance,db.Tolerance,db.ToleranceAngleRadians) {  }
         public GeometryGenerateOptions(double deviationTolerance, double tolerance, double angTol) : base(deviationTolerance, tolerance, angTol) {  }
         /// <summary>
         /// Builds generation options from any options object, copying base settings and setting
         /// Precise from the argument.
         /// </summary>
         public GeometryGenerateOptions(GeometryOptions options, bool precise) : base(options) { Precise = precise; }
         /// <summary>
         /// Copies every generation-specific setting as well as the base ones.
         /// </summary>
         public GeometryGenerateOptions(GeometryGenerateOptions options) : base(options) { mConnectedFaceSetsAsMesh = options.mConnectedFaceSetsAsMesh; mPrecise = options.mPrecise; mFixAndImproveGeometry = options.mFixAndImproveGeometry; StyleOverrides = options.StyleOverrides; IgnoreUnsuccessfulBooleanDifference = options.IgnoreUnsuccessfulBooleanDifference; }
         internal override GeometryOptions Clone() { return new GeometryGenerateOptions(this); }
         #endregion
      }
      /// <summary>
      /// Options for turning Rhino geometry into IFC items.
      /// </summary>
      public class GeometryToIfcOptions : GeometryOptions
      {
         private Rhino.Geometry.MeshingParameters mMeshingParameters;
         private bool mDetectVoidingFeatures = true;
         private bool mDetectExtrusions = true;
         private bool mMergeMeshCoPlanarFaces = true;
         private bool mTriangulateNonPlanarQuads = true;
         private double mMeshTargetEdgeLength = double.NaN;
         private double mSplitKinkyFacesThreshold = 0.08726646259971647;
         private bool mIgnoreCurves = false;
         public bool IsReferenceModelView;
         public Rhino.Geometry.MeshingParameters MeshingParameters { get { return mMeshingParameters; } set { mMeshingParameters = value; } }
         public bool DetectVoidingFeatures { get { return mDetectVoidingFeatures; } set { mDetectVoidingFeatures = value; } }
         public bool DetectExtrusions { get { return mDetectExtrusions; } set { mDetectExtrusions = value; } }
         public bool MergeMeshCoPlanarFaces { get { return mMergeMeshCoPlanarFaces; } set { mMergeMeshCoPlanarFaces = value; } }
         public bool TriangulateNonPlanarQuads { get { return mTriangulateNonPlanarQuads; } set { mTriangulateNonPlanarQuads = value; } }
         public double MeshTargetEdgeLength { get { return mMeshTargetEdgeLength; } set { mMeshTargetEdgeLength = value; } }
         public bool IgnoreCurves { get { return mIgnoreCurves; } set { mIgnoreCurves = value; } }
         public double SplitKinkyFacesThreshold { get { return mSplitKinkyFacesThreshold; } set { mSplitKinkyFacesThreshold = value; } }
         #region Constructors
         internal GeometryToIfcOptions()
         {}
         /// <summary>
         /// Advanced Breps are enabled only for the design transfer view; the reference view sets
         /// IsReferenceModelView.
         /// </summary>
         public GeometryToIfcOptions(double deviationTolerance, double tolerance, double angTolerance, ModelView modelView) : base(deviationTolerance, tolerance, angTolerance)
         {
            GenerateAdvancedBreps = (modelView == ModelView.Ifc4DesignTransfer);
            IsReferenceModelView = (modelView==ModelView.Ifc4Reference);
         }
         /// <summary>
         /// With no database, 0.000001, the default angle and the unassigned view are used, which
         /// leaves advanced Breps off.
         /// </summary>
         public GeometryToIfcOptions(double deviationTolerance, DatabaseIfc db) : this(deviationTolerance, (db == null ? 0.000001 : db.Tolerance), (db== null? DatabaseIfc.DefaultToleranceAngleRadians:db.ToleranceAngleRadians), (db == null ? ModelView.Ifc4NotAssigned : db.ModelView)) { }
         /// <summary>
         /// This overload turns on advanced Breps for the unassigned or design transfer views, and
         /// does not set IsReferenceModelView.
         /// </summary>
         public GeometryToIfcOptions(double deviationTolerance, Rhino.Geometry.MeshingParameters meshingParameters, DatabaseIfc db) : base(deviationTolerance, (db==null? 0.000001 : db.Tolerance), (db == null ? DatabaseIfc.DefaultToleranceAngleRadians : db.ToleranceAngleRadians))
         {
            MeshingParameters = meshingParameters;
            if (db != null)
               GenerateAdvancedBreps = (db.ModelView == ModelView.Ifc4NotAssigned || db.ModelView == ModelView.Ifc4DesignTransfer);
         }
         /// <summary>
         /// Copies the base settings plus meshing, detection, merging, kink-splitting and view
         /// settings; TriangulateNonPlanarQuads, MeshTargetEdgeLength and IgnoreCurves keep their
         /// initial values.
         /// </summary>
         public GeometryToIfcOptions(GeometryToIfcOptions options) : base(options)
         {
            MeshingParameters = options.MeshingParameters;
            DetectVoidingFeatures = options.DetectVoidingFeatures;
            DetectExtrusions = options.DetectExtrusions;
            MergeMeshCoPlanarFaces = options.MergeMeshCoPlanarFaces;
            SplitKinkyFacesThreshold = options.SplitKinkyFacesThreshold;
            IsReferenceModelView = options.IsReferenceModelView;
         }
         internal override GeometryOptions Clone() { return new GeometryToIfcOptions(this); }
         #endregion
      }
      /// <summary>
      /// Gives each distinct point a 1-based index; points are merged when they share a StepId or
      /// lie within the octree tolerance.
      /// </summary>
      internal class PointIndexer
      {
         /// <summary>
         /// Locations in first-seen order; the point at position k in this list has index k + 1.
         /// </summary>
         internal List<Rhino.Geometry.Point3d> points = new List<Rhino.Geometry.Point3d>();
         ZenviNia.Geometry.NodeOctree mOctree;
         Dictionary<int, int> mIndices = new Dictionary<int, int>();
         internal PointIndexer(double tolerance) { mOctree = new ZenviNia.Geometry.NodeOctree(tolerance); }
         /// <summary>
         /// Checks the StepId cache, then the octree; only a new location is appended. For example,
         /// the first point gets index 1, and a later point within tolerance of it also gets 1.
         /// </summary>
         internal int GetOrAddIndex(IfcCartesianPoint point)
         {
            int result;
            // A point entity seen before returns its earlier index without a spatial search.
            if(mIndices.TryGetValue(point.StepId,out result))
               return result;
            ZenviNia.Geometry.TreeNode<int, ZenviNia.Geometry.PointLocation> node = mOctree.FindEqual(point.Location);
            // A different entity at a coincident location reuses that location's index and is
            // cached under its own StepId.
            if(node != null)
               return mIndices[point.StepId] = node.Index;
            points.Add(point.Location);
            // The count after adding is the new point's 1-based index.
            result = points.Count;
            mOctree.Add(result, point.Location);
            mIndices[point.StepId] =result;
            return result;
         }
      }
      /// <summary>
      /// Applies one transform to IFC points and point lists, remembering each by StepId so that
      /// shared entities are moved only once.
      /// </summary>
      internal class PointTransformer
      {
         private Dictionary<int, IfcCartesianPoint> mTransformedPoints = new Dictionary<int, IfcCartesianPoint>();
         private Dictionary<int, IfcCartesianPointList> mTransformedLists = new Dictionary<int, IfcCartesianPointList>();
         internal Rhino.Geometry.Transform transformation = Rhino.Geometry.Transform.Identity;
         internal PointTransformer(Rhino.Geometry.Transform transform) { transformation = transform; }
         internal void TransformPoint(IfcCartesianPoint point)
         {
            // Already moved, so it is skipped, which avoids moving it twice when it is shared.
            if (mTransformedPoints.ContainsKey(point.StepId))
               return;
            // Point3d is a struct, so the transformed copy has to be written back to the point.
            Rhino.Geometry.Point3d location = point.Location;
            location.Transform(transformation);
            point.Location = location;
            mTransformedPoints[point.StepId] = point;
         }
         /// <summary>
         /// The list is registered before it is transformed, and a later call for it returns at
         /// once.
         /// </summary>
         internal void TransformPointList(IfcCartesianPointList3D pointList)
         {
            if (mTransformedLists.ContainsKey(pointList.StepId))
               return;
            mTransformedLists[pointList.StepId] = pointList;
            List<Rhino.Geometry.Point3d> pts = pointList.Points();
            List<Tuple<double, double, double>> coords = new List<Tuple<double, double, double>>();
            foreach (Rhino.Geometry.Point3d p in pts)
            {
               Rhino.Geometry.Point3d pt = p;
               pt.Transform(transformation);
               coords.Add(new Tuple<double, double, double>(pt.X, pt.Y, pt.Z));
            }
            // Coordinates are replaced in place, so every face set that shares this list sees the
            // moved points.
            pointList.CoordList.Clear();
            pointList.CoordList.AddRange(coords);
         }
      }
      #endregion
   }
}
