/*
 * Keeps a set of IFC faces as one topological item, reads and writes them as STEP, JSON and XML,
 * and turns geometry into faces and back. Rhino breps and meshes become IFC faces through
 * BrepToFaces (advanced faces on shared vertices and edge curves), BrepToIfcFaces and
 * MeshToIfcFaces (faceted poly loops). In the other direction, the faces are meshed or clipped and
 * joined into a Rhino brep. BuildBrepTopology builds a polygonal BrepTopology from a brep, with
 * the SetupLoop overloads dividing edges and reading chains already stored in a dictionary keyed
 * on brep edge index, and TorusBrep, DoubleConnect, DividePlanarEdge and FromBreps facet curved
 * faces. The cached mBrep, the mOptimized flag and the recorded original topology outlive single
 * calls, so GetBrepWithOptions clears the flag and puts the faces back after its trial
 * optimization.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ZenviNia.STEP;

using ZenviNia.Geometry;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;

namespace ZenviNia.Ifc
{
    /// <summary>
    /// The face set mCfsFaces is the main state. Most members read it through CfsFaces, but
    /// OptimizeGeometry and GetBrepWithOptions can swap in a new SET object, so a reference to
    /// CfsFaces taken before those calls may no longer be the live set.
    /// </summary>
    [Serializable]
    public class IfcConnectedFaceSet : IfcTopologicalRepresentationItem
    {
        #region Fields
        /// <summary>
        /// Recorded once, on the first OptimizeGeometry call, from this face set. Later calls keep
        /// that first record because they only assign it while it is null.
        /// </summary>
        internal BrepTopology mOriginalBrep;
        /// <summary>
        /// Assigned the CfsFaces object itself on the first optimization, not a copy. If mCfsFaces
        /// is later replaced by a new SET, this field still points at the earlier set.
        /// </summary>
        internal SET<IfcFace> mOriginalFaces;
        /// <summary>
        /// Set by OptimizeFaces so the faces are optimized only once per instance.
        /// GetBrepWithOptions sets it back to false after its trial run, so a later call can
        /// optimize again.
        /// </summary>
        internal bool mOptimized;
        /// <summary>
        /// Filled by Clipped2 when joining or merging gives a valid brep. GetBrepWithOptions
        /// returns a duplicate of it, so changes callers make to the returned brep do not reach the
        /// cache.
        /// </summary>
        private Brep mBrep;
        /// <summary>
        /// Returns the live set, so AddRange or Clear on it changes this item, as the parse and
        /// duplicate paths do.
        /// </summary>
        public SET<IfcFace> CfsFaces { get { return mCfsFaces; } }
        /// <summary>
        /// Created with the field, so the parameterless constructor leaves an empty set that the
        /// STEP, JSON and XML readers can add to.
        /// </summary>
        internal SET<IfcFace> mCfsFaces = new SET<IfcFace>();
        #endregion

        #region Constructors
        /// <summary>
        /// Used when an item is read back from a file: the attribute readers below then fill the
        /// faces.
        /// </summary>
        internal IfcConnectedFaceSet() { }
        /// <summary>
        /// Copies the base attributes through the base constructor, then the faces.
        /// </summary>
        internal IfcConnectedFaceSet(DatabaseIfc db
            , IfcConnectedFaceSet s, DuplicateOptions options)
            : base(db, s, options)
        {
            // Each face of s is passed through db.Factory.Duplicate, so the new set holds the
            // faces that call returns and not the faces of s.
            CfsFaces.AddRange(s.CfsFaces.ConvertAll<IfcFace>(x => db.Factory.Duplicate<IfcFace>(x)));
        }
        /// <summary>
        /// The database is taken from the first face, so faces must be non-empty and all from one
        /// database.
        /// </summary>
        public IfcConnectedFaceSet(IEnumerable<IfcFace> faces) : base(faces.First().Database)
        {
            // faces is enumerated twice, once by First() in the base call and once here, so a
            // lazily built sequence is evaluated twice.
            mCfsFaces.AddRange(faces);
        }
        #endregion

        #region Methods
        /// <summary>
        /// The base results come first, then each face's own extraction in set order. Items
        /// reachable from more than one face can appear more than once in the list.
        /// </summary>
        protected override List<T> Extract<T>(Type type)
        {
            List<T> extracted = base.Extract<T>(type);
            foreach (IfcFace c in CfsFaces)
                extracted.AddRange(c.Extract<T>());
            return extracted;
        }
        internal override void ParseJSON(JObject obj)
        {
            base.ParseJSON(obj);
            // The key is matched case-insensitively, so "cfsfaces" is read as well, and the JArray
            // is handed to the database to build or resolve the faces.
            CfsFaces.AddRange(Database.ExtractJArray<IfcFace>(obj.GetValue("CfsFaces", System.StringComparison.InvariantCultureIgnoreCase) as JArray));
        }
        protected override void setJSON(Newtonsoft.Json.Linq.JObject obj, BaseClassIfc host, BaseClassIfc.SetJsonOptions options)
        {
            base.setJSON(obj, host, options);
            // Each face is written with this set as its host, in the order the set enumerates.
            obj["CfsFaces"] = new JArray(mCfsFaces.ConvertAll<JObject>(x => x.getJson(this, options)));
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // An empty set writes an empty string rather than "()".
            if (mCfsFaces.Count == 0)
                return "";
            // Example: faces with step ids 12 and 15 give "(#12,#15)".
            return "(" + string.Join(",", CfsFaces.ConvertAll<string>(x => "#" + x.StepId.ToString())) + ")";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int nestedIdIncrement
            , ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            // Reads the list of step ids at pos and moves pos past it. nestedIdIncrement is passed
            // straight to the parser.
            List<int> items = ParserSTEP.StripListLink(str, ref pos, nestedIdIncrement);
            // Each id is looked up in the dictionary of already-read entities. An id with no entry
            // throws KeyNotFoundException, and an entry that is not an IfcFace becomes null before
            // AddRange.
            CfsFaces.AddRange(items.ConvertAll<IfcFace>(x => dictionary[x] as IfcFace));
        }

        #region Xml
        internal override void ParseXml(XmlElement elem)
        {
            base.ParseXml(elem);
            foreach (XmlNode n in elem.ChildNodes)
            {
                // Ordinal comparison, so only children named exactly "CfsFaces" are read, and
                // every such child adds its faces.
                if (string.Compare(n.Name, "CfsFaces") == 0)
                {
                    foreach (XmlNode n2 in n.ChildNodes)
                    {
                        // Each child element is parsed as a face. Nulls are dropped, so a child
                        // the database cannot parse is skipped rather than kept as a hole in the
                        // set.
                        IfcFace face = Database.ParseXml<IfcFace>(n2 as XmlElement);
                        if (face != null)
                            CfsFaces.Add(face);
                    }
                }
            }
        }
        internal override void WriteXml(XmlElement elem, BaseClassIfc host, Dictionary<string, XmlElement> dictionary)
        {
            base.WriteXml(elem, host, dictionary);
            // A CfsFaces element in the database namespace is always written, even for an empty
            // set, with one child per face.
            XmlElement domFaces = elem.OwnerDocument.CreateElement("CfsFaces", Database.mXmlNamespace);
            elem.AppendChild(domFaces);
            // Faces are written with an empty element name, this item's host and the shared
            // dictionary that getXML receives for the document.
            foreach (var item in CfsFaces)
                domFaces.AppendChild(item.getXML(elem.OwnerDocument, "", host, dictionary));
        }
        #endregion

        /// <summary>
        /// Equivalent when the counts match and each face matches a distinct face of b within tol.
        /// Matched faces are removed, so a duplicate cannot match twice.
        /// </summary>
        internal override bool IsEquivalentTo(BaseClassIfc b, double tol)
        {
            // Any other type, or a different face count, fails before any face comparison.
            IfcConnectedFaceSet si = b as IfcConnectedFaceSet;
            if (si == null || mCfsFaces.Count != si.mCfsFaces.Count)
                return false;
            // A copy of the other set, so removing matched faces leaves b itself unchanged.
            List<IfcFace> cfsFaces = si.CfsFaces.ToList();
            foreach (IfcFace faceA in CfsFaces)
            {
                bool matched = false;
                // The first remaining face of b that matches faceA within tol is taken. Example:
                // with A = {x, y} and B = {y', x'}, x matches x' at index 1, which is removed, and
                // y then matches y' at index 0.
                for (int i = 0; i < cfsFaces.Count; i++)
                {
                    if (faceA.IsEquivalentTo(cfsFaces[i], tol))
                    {
                        matched = true;
                        cfsFaces.RemoveAt(i);
                        break;
                    }
                }
                if (!matched)
                    return false;
            }
            // Base attributes are compared only after every face has found a partner.
            return base.IsEquivalentTo(b, tol);
        }
        internal override IfcRepresentationItem ToTessellated(IfcRoot.RootContext context)
        {
            double tol = Database.Tolerance;
            // The closed flag passed on follows the subclass: TRUE for a closed shell, FALSE for
            // an open shell, UNKNOWN for a plain face set. All faces are converted at the database
            // tolerance.
            IfcTessellatedFaceSet tessellated = ConvertToTessellated(CfsFaces, this is IfcClosedShell ? IfcLogicalEnum.TRUE : (this is IfcOpenShell ? IfcLogicalEnum.FALSE : IfcLogicalEnum.UNKNOWN), tol);
            if (tessellated != null)
            {
                // ReplaceDatabase is called with the new item before it is returned. A null
                // conversion returns null and leaves this item as it was.
                ReplaceDatabase(tessellated);
                return tessellated;
            }
            return null;
        }

        internal override int GetStepId()
        {
            // The set reports the step id of its last face when it has faces, otherwise its own
            // StepId.
            IfcFace face = mCfsFaces.LastOrDefault();
            if (face != null)
                return face.GetStepId();
            return StepId;
        }
        protected override bool DisposeWorker(bool children)
        {
            // Face sets from an originating system named with "revit" are never disposed here, and
            // neither are their faces.
            if (Database.OriginatingSystem != null && Database.OriginatingSystem.ToLower().Contains("revit"))
                return false;
            // Faces are disposed only when children is true. The loop runs over a ToList snapshot,
            // so a Dispose that removes a face from mCfsFaces does not change the sequence being
            // enumerated, and null entries are skipped.
            if (children)
            {
                foreach (IfcFace cfsFace in mCfsFaces.ToList())
                    if (cfsFace != null)
                        cfsFace.Dispose(children);
            }
            // The base worker runs after the faces, and its result is what this method returns.
            return base.DisposeWorker(children);
        }

        /// <summary>
        /// Collects the points of all bounds, de-duplicated by step id, so a shared point appears
        /// once.
        /// </summary>
        internal IEnumerable<IfcCartesianPoint> GetUniquePoints()
        {
            // Keyed on step id, so two point entities at the same location but with different ids
            // are both kept.
            Dictionary<int, IfcCartesianPoint> dict = new Dictionary<int,IfcCartesianPoint>();
            IfcCartesianPoint point = null;
            foreach(IfcFace face in CfsFaces)
            {
                foreach(IfcFaceBound bound in face.Bounds)
                {
                    // Extract gathers every point the bound loop reaches, including points
                    // repeated at its corners.
                    List<IfcCartesianPoint> points = bound.Bound.Extract<IfcCartesianPoint>();
                    foreach(IfcCartesianPoint p in points)
                    {
                        // The first point seen for an id wins, and later ones with that id are
                        // ignored.
                        if (!dict.TryGetValue(p.StepId, out point))
                            dict[p.StepId] = p;
                    }
                }
            }
            // Returns the dictionary's value collection directly, with one point per distinct step
            // id.
            return dict.Values;
        }
        #endregion

        #region Geometry
        internal IfcConnectedFaceSet(DatabaseIfc db, Mesh m) : base(db)
        {
            // Uses options built from the database tolerance and a new, unused entity list, so
            // created ids are not reported to any caller.
            CfsFaces.AddRange(MeshToIfcFaces(db, m, new GeometryToIfcOptions(db.Tolerance, db), new List<int>()));
        }
        internal IfcConnectedFaceSet(DatabaseIfc db, Mesh m, GeometryToIfcOptions options, List<int> entities) : base(db)
        {
            // Faces are built first. The set's own step id is then appended after all ids the face
            // conversion recorded, and only when entities is not null.
            CfsFaces.AddRange(MeshToIfcFaces(db, m, options, entities));
            entities?.Add(StepId);
        }
        /// <summary>
        /// Converts a brep into advanced faces. Vertices and edge curves are shared through octrees
        /// keyed on position within options.Tolerance. Every created entity's step id is appended
        /// to entities, which must not be null.
        /// </summary>
        internal static List<IfcFace> BrepToFaces(DatabaseIfc db, Brep brep, GeometryToIfcOptions options, List<int> entities)
        {
            double tol = options.Tolerance;
            // Edges with kinks beyond the threshold are split first. ShrinkFaces then shrinks each
            // face's underlying surface close to its trims, so the surfaces written out are no
            // larger than needed.
            Brep b = BrepBuilder.SplitKinkyEdges(brep, options.SplitKinkyFacesThreshold);
            b.Faces.ShrinkFaces();
            // ocTree maps positions to the step ids of created vertex points. Those ids are turned
            // back into entities through db[node.Index]. edgeTree is handed to IfcEdgeCurve.Create
            // for the single-face path.
            NodeOctree ocTree = new NodeOctree(tol);
            NodeOctree edgeTree = new NodeOctree(tol);
            List<IfcFace> facesOut = new List<IfcFace>();
            // Builds a single-face brep from its adjacent edges in order. Each edge is flipped so
            // it starts nearest the previous edge's end.
            if (b.Faces.Count == 1)
            {

                BrepFace face = b.Faces[0];
                // Edge curves are duplicated in the order AdjacentEdges gives, so the edge loop
                // follows that order.
                List<Curve> curves = face.AdjacentEdges().ToList().ConvertAll<Curve>(x => b.Edges[x].DuplicateCurve());
                List<IfcOrientedEdge> ooEdges = new List<IfcOrientedEdge>();
                // thisEnd holds the end point of the previous oriented edge. It guides the
                // direction choice of the next edge.
                Point3d thisEnd = Point3d.Unset;
                for (int j = 0; j < curves.Count; j++)
                {
                    Curve cj = curves[j];
                    bool start2End = true;
                    if (j == 0)
                    {
                        Curve clast = curves[curves.Count - 1];
                        // Example: if the first edge runs from (0,0) to (1,0) and the last edge
                        // ends at (0,0), the start distance 0 is less than the end distance 1, so
                        // the first edge keeps its direction.
                        Point3d sc = cj.PointAtStart, ec = cj.PointAtEnd, sp = clast.PointAtStart, ep = clast.PointAtEnd;
                        // The first edge keeps its direction if its start is closer to the last
                        // edge than its end is.
                        start2End = (Math.Min(sc.DistanceTo(sp), sc.DistanceTo(ep)) < Math.Min(ec.DistanceTo(sp), ec.DistanceTo(ep)));
                    }
                    else
                        start2End = cj.PointAtStart.DistanceTo(thisEnd) < cj.PointAtEnd.DistanceTo(thisEnd);
                    thisEnd = start2End ? cj.PointAtEnd : cj.PointAtStart;

                    // The oriented edge always has orientation true. The edge direction is carried
                    // instead by start2End, which is passed to IfcEdgeCurve.Create.
                    IfcOrientedEdge ooEdge = new IfcOrientedEdge(IfcEdgeCurve.Create(db, cj, ocTree, start2End, tol, options.AngleTolerance, edgeTree, entities), true);
                    entities.Add(ooEdge.StepId);
                    ooEdges.Add(ooEdge);
                }
                IfcEdgeLoop loop = new IfcEdgeLoop(ooEdges);
                entities.Add(loop.StepId);
                IfcFaceOuterBound outerBound = new IfcFaceOuterBound(loop, true);
                entities.Add(outerBound.StepId);
                // The surface comes from the BrepFace itself here, while the multi-face path below
                // uses b.Surfaces by index.
                IfcSurface surf = IfcSurface.Create(db, face, options, entities);
                // The same sense flag is used in both paths: true unless the Rhino face is
                // reversed.
                IfcAdvancedFace advFace = new IfcAdvancedFace(outerBound, surf, !face.OrientationIsReversed);
                entities.Add(advFace.StepId);
                facesOut.Add(advFace);

                return facesOut;
            }
            // Every brep vertex is checked against the tree, so points within tol of an earlier
            // vertex reuse it and only the first of such a cluster creates an IfcVertexPoint.
            Point3d[] verts = b.DuplicateVertices();
            List<IfcVertexPoint> ifcVertices = new List<IfcVertexPoint>();
            foreach (Point3d p3d in verts)
            {
                if (ocTree.FindEqual(p3d) == null)
                {
                    IfcVertexPoint point = new IfcVertexPoint(db, p3d, entities);
                    ifcVertices.Add(point);
                    ocTree.Add(point.StepId, p3d);
                }
            }

            // Each brep edge index maps to its edge curves in edge direction.
            Dictionary<int, List<IfcEdgeCurve>> edgeCurves = new Dictionary<int, List<IfcEdgeCurve>>();
            // One options object is shared by every edge curve below. Its Tolerance is lowered for
            // single edges and put back after each one.
            IfcRepresentationItem.ConversionOptions op = new IfcRepresentationItem.ConversionOptions(options) { ClosedShell = true, IsClosed = false };
            // A brep with one 3D curve is handled as a closed loop. A polycurve gets one edge per
            // segment, with vertices chained end to start.
            if (b.Curves3D.Count == 1)
            {
                Curve curve = b.Curves3D[0];
                PolyCurve pc = curve as PolyCurve;
                if (pc != null)
                {
                    // The polycurve's start point is found or created first, so the first segment
                    // can start at a shared vertex.
                    TreeNode<int, PointLocation> node = ocTree.FindEqual(pc.PointAtStart);
                    if (node == null)
                    {
                        IfcVertexPoint pt = new IfcVertexPoint(db, pc.PointAtStart, entities);
                        ifcVertices.Add(pt);
                        node = ocTree.Add(pt.StepId, pc.PointAtStart);
                    }
                    IfcVertexPoint start = db[node.Index] as IfcVertexPoint;
                    // All segments are stored under key 0, so only trims whose edge index is 0
                    // find them in the face loop below.
                    edgeCurves[0] = new List<IfcEdgeCurve>();
                    for (int i = 0; i < pc.SegmentCount; i++)
                    {
                        Curve seg = pc.SegmentCurve(i);
                        node = ocTree.FindEqual(seg.PointAtEnd);
                        if (node == null)
                        {
                            IfcVertexPoint pt = new IfcVertexPoint(db, seg.PointAtEnd, entities);
                            ifcVertices.Add(pt);
                            node = ocTree.Add(pt.StepId, seg.PointAtEnd);
                        }
                        IfcVertexPoint end = db[node.Index] as IfcVertexPoint;
                        // Each segment ends at a vertex found or created at its end point, and
                        // that vertex starts the next segment. Example: a closed polycurve of
                        // three segments gives three edge curves on three vertices, because the
                        // last end is found at the first start.
                        edgeCurves[0].Add(new IfcEdgeCurve(start, end, seg, op, entities));
                        start = end;
                    }
                }
                else
                {
                    IfcVertexPoint start = null, end = null;
                    TreeNode<int, PointLocation> node = ocTree.FindEqual(curve.PointAtStart);
                    if (node == null)
                    {
                        start = new IfcVertexPoint(db, curve.PointAtStart, entities);
                        ifcVertices.Add(start);
                        node = ocTree.Add(start.StepId, curve.PointAtStart);
                    }
                    else
                        start = db[node.Index] as IfcVertexPoint;
                    node = ocTree.FindEqual(curve.PointAtEnd);
                    if (node == null)
                    {
                        end = new IfcVertexPoint(db, curve.PointAtEnd, entities);
                        ifcVertices.Add(end);
                        node = ocTree.Add(end.StepId, curve.PointAtEnd);
                    }
                    else
                        end = db[node.Index] as IfcVertexPoint;

                    // A single non-polycurve curve becomes one edge curve between its start and
                    // end vertices. If both ends fall within tol, they are the same vertex.
                    edgeCurves[0] = new List<IfcEdgeCurve> { new IfcEdgeCurve(start, end, curve, op, entities) };

                }
            }
            else
            {
                foreach (BrepEdge e in b.Edges)
                {
                    // The brep edge is used directly as its own 3D curve.
                    Curve c = e;
                    // Edges shorter than tol are skipped. Trims that refer to them find no entry
                    // and are left out of the loop.
                    if (c == null || c.GetLength() < tol)
                        continue;
                    TreeNode<int, PointLocation> node = ocTree.FindEqual(c.PointAtStart);
                    TreeNode<int, PointLocation> nodeE = ocTree.FindEqual(c.PointAtEnd);
                    // End vertices not found in the tree are created here. Unlike the vertices
                    // created above, these are not added to ifcVertices.
                    if (node == null)
                    {
                        IfcVertexPoint start = new IfcVertexPoint(db, c.PointAtStart, entities);
                        node = ocTree.Add(start.StepId, c.PointAtStart);
                    }
                    if (nodeE == null)
                    {
                        IfcVertexPoint end = new IfcVertexPoint(db, c.PointAtEnd, entities);
                        nodeE = ocTree.Add(end.StepId, c.PointAtEnd);
                    }
                    // Both nodes hold step ids, which are turned back into vertex points through
                    // the database.
                    IfcVertexPoint st = db[node.Index] as IfcVertexPoint, en = db[nodeE.Index] as IfcVertexPoint;
                    // A smaller valid edge tolerance is used for this edge alone and then reset to
                    // tol.
                    if (e.Tolerance > 1e-8 && e.Tolerance < tol)
                        op.Tolerance = e.Tolerance;
                    // A single-item list keeps the same shape as the polycurve case, so the face
                    // loop below handles both alike.
                    edgeCurves[e.EdgeIndex] = new List<IfcEdgeCurve> { new IfcEdgeCurve(st, en, c, op, entities) };
                    op.Tolerance = tol;
                }
            }
            foreach (BrepFace face in b.Faces)
            {
                BrepLoop oloop = face.OuterLoop;
                // Faces without an outer loop are skipped and produce no IfcFace.
                if (oloop != null)
                {
                    List<IfcOrientedEdge> edges = new List<IfcOrientedEdge>();
                    foreach (BrepTrim t in oloop.Trims)
                    {
                        BrepEdge bre = t.Edge;
                        if(bre != null)
                        {
                            List<IfcEdgeCurve> edge = null;
                            if(edgeCurves.TryGetValue(bre.EdgeIndex, out edge))
                            {
                                // For a reversed trim, the edge's chain is walked backwards and
                                // each oriented edge gets orientation false. Example: chain [c0,
                                // c1] becomes [c1 false, c0 false].
                                edges.AddRange((t.IsReversed() ? Enumerable.Reverse(edge) : edge).Select(x => new IfcOrientedEdge(x, !t.IsReversed())));
                            }
                        }
                    }
                    // A face whose outer loop gave no edges, for instance because every edge was
                    // shorter than tol, produces no face.
                    if (edges.Count != 0)
                    {
                        entities.AddRange(edges.ConvertAll<int>(x=>x.StepId));
                        IfcEdgeLoop loop = new IfcEdgeLoop(edges);
                        entities.Add(loop.StepId);
                        IfcFaceOuterBound outerBound = new IfcFaceOuterBound(loop, true);
                        entities.Add(outerBound.StepId);
                        List<IfcFaceBound> bounds = new List<IfcFaceBound> { outerBound };
                        foreach (BrepLoop bloop in face.Loops)
                        {
                            // The outer loop was handled above, so it is skipped here by loop
                            // index.
                            if (bloop.LoopIndex == oloop.LoopIndex)
                                continue;
                            edges = new List<IfcOrientedEdge>();
                            foreach (BrepTrim t in bloop.Trims)
                            {
                                BrepEdge bre = t.Edge;
                                if (bre != null)
                                {
                                    List<IfcEdgeCurve> edge = null;
                                    if (edgeCurves.TryGetValue(bre.EdgeIndex, out edge))
                                    {
                                        edges.AddRange((t.IsReversed() ? Enumerable.Reverse(edge) : edge).Select(x => new IfcOrientedEdge(x, !t.IsReversed())));
                                    }
                                }
                            }
                            if (edges.Count == 0)
                                continue;
                            entities.AddRange(edges.ConvertAll<int>(x => x.StepId));
                            loop = new IfcEdgeLoop(edges);
                            entities.Add(loop.StepId);
                            IfcFaceBound innerBound = new IfcFaceBound(loop, true);
                            entities.Add(innerBound.StepId);
                            bounds.Add(innerBound);
                        }
                        if (bounds.Count > 0)
                        {
                            // The surface is taken from the brep's surface list by index and
                            // converted with the same options and entity list.
                            Surface surface = b.Surfaces[face.SurfaceIndex];
                            IfcSurface ifcS = IfcSurface.Create(db, surface, options, entities);
                            IfcAdvancedFace advFace = new IfcAdvancedFace(bounds, ifcS, !face.OrientationIsReversed);
                            entities.Add(advFace.StepId);
                            facesOut.Add(advFace);

                        }
                    }
                }
            }
            return facesOut;
        }
        public override BoundingBox GetBoundingBox(bool accurate, double tol)
        {
            // Starts empty, so an empty face set returns an empty box.
            BoundingBox bb = BoundingBox.Empty;
            if (accurate)
            {
                // The accurate path unions every face's accurate box.
                foreach (IfcFace face in CfsFaces)
                    bb.Union(face.GetBoundingBox(accurate, tol));
                return bb;
            }
            // Fast box: with over 20 faces, only about every Count/20-th face is sampled. Example:
            // 100 faces gives a step of 5 and 20 samples. The box may therefore be smaller than
            // the true one.
            if (mCfsFaces.Count > 20)
            {
                List<IfcFace> faces = CfsFaces.ToList();
                // Example: 45 faces give 45/20 = 2.25, truncated to 2, so faces 0, 2, 4 and so on
                // up to 44 are sampled, 23 in all. Max keeps the step at least 1.
                int inc = Math.Max(1, (int)(mCfsFaces.Count / 20.0));
                for (int i = 0; i < mCfsFaces.Count; i = i + inc)
                {
                    IfcFace face = faces[i];
                    if (face != null)
                        bb.Union(face.GetBoundingBox(false, tol));
                }
            }
            else
            {
                // With 20 faces or fewer, accurate is false on this path, so each face contributes
                // its fast box.
                foreach (IfcFace face in CfsFaces)
                    bb.Union(face.GetBoundingBox(accurate, tol));
            }
            return bb;
        }

        /// <summary>
        /// Faceted form: every loop becomes a poly loop of its edges' start points, matched to brep
        /// vertices through the octree. Loops with fewer than three trims are skipped.
        /// </summary>
        internal static List<IfcFace> BrepToIfcFaces(DatabaseIfc db, Brep brep, List<int> entities)
        {
            List<IfcFace> faces = new List<IfcFace>();
            double tol = db.Tolerance;
            Point3d[] verts = brep.DuplicateVertices();
            List<IfcCartesianPoint> pts = new List<IfcCartesianPoint>(verts.Length);
            NodeOctree ocTree = new NodeOctree(db.Tolerance);
            // Every brep vertex becomes a point, and its octree key is its array index.
            // FindEqual(...).Index below can therefore index pts directly.
            for (int i = 0; i < verts.Length; i++)
            {
                Point3d pt = verts[i];
                pts.Add(new IfcCartesianPoint(db, pt, entities));
                ocTree.Add(i, pt);
            }
            int nFaces = brep.Faces.Count;
            for (int f = 0; f < nFaces; f++)
            {
                BrepFace face = brep.Faces[f];
                int nLoops = face.Loops.Count;
                List<IfcFaceBound> bounds = new List<IfcFaceBound>(nLoops);
                for (int l = 0; l < nLoops; l++)
                {
                    BrepLoop loop = face.Loops[l];
                    int nTrims = loop.Trims.Count;
                    // Loops with fewer than three trims cannot form a polygon and are skipped.
                    if (nTrims < 3)
                        continue;

                    List<IfcCartesianPoint> lpts = new List<IfcCartesianPoint>();
                    for (int t = 0; t < nTrims; t++)
                    {
                        BrepTrim trim = loop.Trims[t];
                        BrepEdge edge = trim.Edge;
                        if (edge == null)
                            continue;
                        // Each trim contributes its edge's start point, whatever the trim
                        // direction. An edge's interior shape is dropped, so a curved edge becomes
                        // a straight chord.
                        Point3d pt = edge.PointAtStart;
                        lpts.Add(pts[ocTree.FindEqual(pt).Index]);
                    }
                    IfcPolyLoop ifcLoop = new IfcPolyLoop(lpts);
                    // The loop's step id is recorded as soon as the loop is created, before its
                    // bound is made.
                    entities.Add(ifcLoop.StepId);
                    if (ifcLoop != null)
                    {
                        // The brep's outer loop becomes the outer bound. Every other loop type
                        // becomes a plain bound.
                        if (loop.LoopType == BrepLoopType.Outer)
                        {
                            IfcFaceOuterBound ob = new IfcFaceOuterBound(ifcLoop, true);
                            entities.Add(ob.StepId);
                            bounds.Add(ob);
                        }
                        else
                        {
                            IfcFaceBound fb = new IfcFaceBound(ifcLoop, true);
                            entities.Add(fb.StepId);
                            bounds.Add(fb);
                        }
                    }
                }
                // A face is written only if at least one loop survived the trim-count check.
                if (bounds.Count > 0)
                {
                    IfcFace ifcFace = new IfcFace(bounds);
                    entities.Add(ifcFace.StepId);
                    faces.Add(ifcFace);
                }
            }
            return faces;
        }
        #region Brep Creation
        /// <summary>
        /// Splits curved edges at their midpoints until all edges are linear, then returns the copy
        /// only if every face is planar, otherwise null. The recursion passes tol as the angle
        /// tolerance.
        /// </summary>
        internal static Brep PlanarizeBrep(Brep b, double tol, double angleTol)
        {
            Brep copy = b.DuplicateBrep();
            // Kinky faces are split once on the first copy. Each recursive call splits them again
            // on its own copy.
            copy.Faces.SplitKinkyFaces();
            for (int i = 0; i < copy.Edges.Count; i++)
            {
                BrepEdge e = copy.Edges[i];
                // The scan stops at the first non-linear edge. It is split at its domain midpoint
                // on a fresh duplicate, and the whole scan restarts there. Example: an arc edge
                // with domain [0,2] is split at 1, and both halves are tested again in the
                // recursive call.
                if (!e.IsLinear(angleTol))
                {
                    Brep bb = copy.DuplicateBrep();
                    BrepEdgeList ell = bb.Edges;
                    ell.SplitEdgeAtParameters(e.EdgeIndex, new List<double>() { e.Domain.Mid });
                    return PlanarizeBrep(bb, tol, tol);
                }
            }
            // All edges are linear by this point. A single non-planar face rejects the brep.
            for (int i = 0; i < copy.Faces.Count; i++)
            {
                if (!copy.Faces[i].IsPlanar(tol))
                {
                    return null;
                }
            }
            return copy;
        }
        /// <summary>
        /// Turns a brep into a polygonal topology. Planar faces become one faceted face each.
        /// Curved faces are split into strips or triangle fans. Returns null as soon as any face
        /// cannot be handled, so the result is either complete or absent.
        /// </summary>
        internal static BrepTopology BuildBrepTopology(Brep brep, IfcRepresentationItem.GeometryOptions options)
        {
            double deviationTol = options.DeviationTolerance, tol = options.Tolerance;
            BrepTopology data = new BrepTopology();
            // The deviation tolerance is never allowed below the base tolerance.
            if (deviationTol < tol)
                deviationTol = tol;
            // Holds chains of edge uses by brep edge index. SetupLoop reuses any chain found here
            // instead of dividing that edge again, and the circle path of the loop overload writes
            // entries to it.
            Dictionary<int, List<EdgeUse>> existing = new Dictionary<int, List<EdgeUse>>();
            foreach (BrepVertex v in brep.Vertices)
            {
                // Topology vertices are keyed by brep VertexIndex. Extra points made while
                // dividing edges are added later under other keys.
                data.vertices[v.VertexIndex] = new TopologyVertex(v.VertexIndex, v.Location);
            }
            List<BrepFace> curvedFaces = new List<BrepFace>();
            // Largest faces are processed first. Their edges are cached in existing first, so
            // smaller neighbours reuse those divisions.
            List<BrepFace> faces = brep.Faces.OrderByDescending(x => x.OuterLoop.GetBoundingBox(true).Diagonal.Length).ToList();
            foreach (BrepFace face in faces)
            {
                // A face with no valid plane is deferred to the curved pass. All planar faces are
                // therefore processed before any curved one.
                Plane pln = BrepBuilder.GetSurfacePlane(face, tol);
                if (!pln.IsValid)
                {
                    curvedFaces.Add(face);
                    continue;
                }
                BrepLoop loop = face.OuterLoop;
                if (loop == null)
                    return null;
                // The record is created with the next face index and the plane normal. Edge points
                // of this face are projected onto a plane with that normal.
                BrepFaceRecord pface = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
                FaceLoop oLoop = SetupLoop(loop, data, pface, face.OrientationIsReversed, options, existing);
                if (oLoop == null)
                {
                    // Drops the record that was just added when its outer loop fails. The face is
                    // skipped rather than failing the whole brep.
                    data.faces.Remove(pface.index);
                    continue;
                }
                pface.loops.Add(oLoop);
                // Inner loops that fail to build are dropped, while the face and its outer loop
                // are kept.
                foreach (BrepLoop loop2 in face.Loops)
                {
                    if (loop2.LoopIndex == loop.LoopIndex)
                        continue;
                    oLoop = SetupLoop(loop2, data, pface, face.OrientationIsReversed, options, existing);
                    if (oLoop != null)
                    {
                        pface.loops.Add(oLoop);
                    }
                }
            }
            // okPossibility is 2 only when every face is curved. It is passed to the curve
            // splitter as a looser option.
            int okPossibility = 1;
            if (curvedFaces.Count == brep.Faces.Count)
                okPossibility = 2;
            foreach (BrepFace face in curvedFaces)
            {
                // Curved faces with holes are not supported, so the whole conversion returns null.
                if (face.Loops.Count > 1)
                    return null;
                // A placeholder host with no data, index -1 and an Unset normal. Edge chains built
                // for a curved face are therefore not projected onto any plane.
                BrepFaceRecord pface = new BrepFaceRecord(null, -1, Vector3d.Unset);
                List<List<EdgeUse>> loops = new List<List<EdgeUse>>();
                List<bool> isOuterLoop = new List<bool>();
                Torus torus = Torus.Unset;
                // Tries a torus fit at the looser deviation tolerance first, then at the base
                // tolerance.
                if (face.TryGetTorus(out torus, options.DeviationTolerance) || face.TryGetTorus(out torus, options.Tolerance))
                {
                    // A torus patch that TorusBrep cannot facet fails the whole conversion.
                    if (TorusBrep(face, torus, data, options, okPossibility, existing))
                        continue;
                    return null;
                }
                Surface surface = brep.Surfaces[face.SurfaceIndex];
                // Only surfaces that are not cylinders at either tolerance, not fitted as a torus,
                // and not surfaces of revolution go through the NURBS check below. Cylinders and
                // revolution surfaces go straight to the edge setup.
                if (!surface.IsCylinder(deviationTol) && !surface.IsCylinder(tol) && !torus.IsValid && !(surface is RevSurface))
                {
                    NurbsSurface nurb = surface.ToNurbsSurface();
                    if (nurb == null)
                        return null;
                    // The degrees of the surface in its two parameter directions.
                    int deg1 = nurb.Degree(0), deg2 = nurb.Degree(1);
                    // Only surfaces with degree above 2 in both directions are sampled. Every
                    // iso-curve at both ends and at each tenth of the domain must be nearly linear
                    // or an arc, or the face is rejected.
                    if (deg1 > 2 && deg2 > 2)
                    {
                        for (int dir = 0; dir < 2; dir++)
                        {
                            Interval i0 = face.Domain(dir);
                            Arc arc = Arc.Unset;
                            Curve c = face.IsoCurve(dir, i0.Min);
                            if (!CurveApproximator.IsNearlyLinear(c, deviationTol) && !CurveApproximator.TryFitArc(c, deviationTol, out arc))
                                return null;
                            c = face.IsoCurve(dir, i0.Max);
                            if (!CurveApproximator.IsNearlyLinear(c, deviationTol) && !CurveApproximator.TryFitArc(c, deviationTol, out arc))
                                return null;
                            // Example: a domain of [0,1] gives a step of 0.1, so iso-curves near
                            // 0.1 to 0.9 are checked along with both ends, eleven curves per
                            // direction.
                            double inc = i0.Length / 10;
                            double t = i0.Min + inc;
                            while (t < i0.Max)
                            {
                                c = face.IsoCurve(dir, t);
                                if (!CurveApproximator.IsNearlyLinear(c, deviationTol) && !CurveApproximator.TryFitArc(c, deviationTol, out arc))
                                    return null;
                                t = t + inc;
                            }
                        }
                    }
                }
                // Only the outer loop is used, since faces with more loops have already returned
                // null.
                List<BrepTrim> trims = face.OuterLoop.Trims.ToList();
                foreach (BrepTrim trim in trims)
                {
                    BrepEdge edge = trim.Edge;
                    if (edge != null)
                    {
                        // Each trim's edge becomes one side. A null chain fails the conversion,
                        // and an empty chain adds no side.
                        List<EdgeUse> loop = SetupLoop(edge, data, pface, options, okPossibility, existing);
                        if (loop == null)
                            return null;
                        if (loop.Count > 0)
                        {
                            loops.Add(loop);
                            // isOuterLoop records whether the side's trim is reversed. It is read
                            // later as the walking direction of that side.
                            isOuterLoop.Add(trim.IsReversed());
                        }
                    }
                }
                // isSplit always stays false here. The isSplit checks below therefore reduce to
                // the count checks.
                List<bool> isSplit = Enumerable.Repeat(false, loops.Count).ToList();
                // A strip needs exactly four sides. Any other side count goes to the general fan
                // triangulation in FromBreps, with the loop order flipped for reversed faces.
                if (loops.Count != 4)
                {
                    if (face.OrientationIsReversed)
                    {
                        loops.Reverse();
                        isOuterLoop.Reverse();
                        for (int k = 0; k < isOuterLoop.Count; k++)
                            isOuterLoop[k] = !isOuterLoop[k];
                    }
                    if (FromBreps(loops, surface, data, isOuterLoop, tol))
                        continue;
                    return null;
                }
                // A seam side that was divided into more than one segment cannot be a strip end,
                // so the face is rejected.
                if (trims[0].TrimType == BrepTrimType.Seam && loops[0].Count > 1)
                    return null;
                if (trims[1].TrimType == BrepTrimType.Seam && loops[1].Count > 1)
                    return null;
                bool reversedA = trims[1].IsReversed();
                bool reversedB = trims[3].IsReversed();
                // Defaults for a strip across sides 1 and 3: side 0 is the start, side 2 the end,
                // and their first edge uses close the first and last quads.
                EdgeUse lastEdge = loops[0][0];
                EdgeUse closingEdge = loops[2][0];
                List<EdgeUse> startSide = loops[0];
                List<EdgeUse> endSide = loops[2];
                List<EdgeUse> sideA = new List<EdgeUse>();
                List<EdgeUse> sideB = new List<EdgeUse>();
                bool isStrip = false;
                // Strip case: sides 0 and 2 are single edges and sides 1 and 3 have equal segment
                // counts. One quad per segment pair spans between them. The else branch checks the
                // same pattern rotated by one side.
                if ((loops[0].Count == 1 || isSplit[0]) && (loops[2].Count == 1 || isSplit[2]) && loops[1].Count == loops[3].Count)
                {
                    sideA.AddRange(loops[1]);
                    sideB.AddRange(loops[3]);
                    isStrip = true;
                }
                else if ((loops[1].Count == 1 || isSplit[1]) && (loops[3].Count == 1 || isSplit[3]) && loops[0].Count == loops[2].Count)
                {
                    lastEdge = loops[3][0];
                    sideA.AddRange(loops[0]);
                    closingEdge = loops[1][0];
                    sideB.AddRange(loops[2]);
                    reversedA = trims[0].IsReversed();
                    reversedB = trims[2].IsReversed();
                    startSide = loops[3];
                    endSide = loops[1];
                    isStrip = true;
                }
                if (!isStrip)
                {
                    if (face.OrientationIsReversed)
                    {
                        loops.Reverse();
                        isOuterLoop.Reverse();
                        for (int k = 0; k < isOuterLoop.Count; k++)
                            isOuterLoop[k] = !isOuterLoop[k];
                    }
                    if (FromBreps(loops, surface, data, isOuterLoop, tol))
                        continue;
                    return null;
                }
                List<BrepFaceRecord> stripFaces = new List<BrepFaceRecord>();
                // n is the number of segments on each long side. The strip conditions above made
                // both sides the same length.
                int n = sideA.Count;
                for (int i = 0; i < n; i++)
                {
                    EdgeUse edgeA = sideA[reversedA ? n - i - 1 : i];
                    // sideB is indexed opposite to sideA, because the two sides run the other way
                    // round the loop. Example: with n=3 and neither side reversed, i=0 pairs
                    // sideA[0] with sideB[2].
                    EdgeUse edgeB = sideB[reversedB ? i : n - i - 1];
                    // edgeB gives p4 and p1, edgeA gives p2 and p3, so the quad runs p1, p2, p3,
                    // p4 across lastEdge, edgeA, the next rung and edgeB.
                    TopologyVertex p1 = reversedB ? edgeB.oBegin : edgeB.oEnd;
                    TopologyVertex p2 = reversedA ? edgeA.oEnd : edgeA.oBegin;
                    TopologyVertex p3 = reversedA ? edgeA.oBegin : edgeA.oEnd;
                    TopologyVertex p4 = reversedB ? edgeB.oEnd : edgeB.oBegin;
                    // Swapping p1/p2 and p3/p4 reverses the winding, so the plane normal follows a
                    // reversed face.
                    if (face.OrientationIsReversed)
                    {
                        TopologyVertex swap = p1;
                        p1 = p2;
                        p2 = swap;
                        swap = p3;
                        p3 = p4;
                        p4 = swap;
                    }
                    // The facet normal comes from the first three corners in their current
                    // winding.
                    Plane pln = new Plane(p1.loc, p2.loc, p3.loc);
                    BrepFaceRecord pf = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
                    stripFaces.Add(pf);
                    // Each pair except the last gets a new rung from p3 to p4. The last pair
                    // closes on the end side's closingEdge.
                    EdgeUse nextEdge = i + 1 == n ? closingEdge : new EdgeUse(pf, p3, p4);
                    Point3d remapped = Point3d.Unset;
                    pln.RemapToPlaneSpace(p4.loc, out remapped);
                    // If p4 lies off the plane of p1, p2 and p3 by more than tol, the quad is
                    // split along p1-p3 into two triangles so each facet stays planar.
                    if (Math.Abs(remapped.Z) > tol)
                    {
                        EdgeUse diagonal = new EdgeUse(pf, p1, p3);
                        // First triangle p1, p2, p3, bounded by the previous rung, edgeA and the
                        // diagonal.
                        pf.loops.Add(new FaceLoop(pf, new List<int> { p1.index, p2.index, p3.index }, new List<EdgeUse> { lastEdge, edgeA, diagonal }, new Polyline { p1.loc, p2.loc, p3.loc, p1.loc }));
                        // An edge use stores its first face in prev and its second in next. If
                        // next is null, this face is written into prev, otherwise into next.
                        if (lastEdge.next == null)
                            lastEdge.prev = pf;
                        else
                            lastEdge.next = pf;
                        if (edgeA.next == null)
                            edgeA.prev = pf;
                        else
                            edgeA.next = pf;
                        pf = new BrepFaceRecord(data, data.faces.Count, new Plane(p1.loc, p3.loc, p4.loc).Normal);
                        stripFaces.Add(pf);
                        // Second triangle p1, p3, p4, bounded by the diagonal, closingEdge and
                        // edgeB.
                        pf.loops.Add(new FaceLoop(pf, new List<int> { p1.index, p3.index, p4.index }, new List<EdgeUse> { diagonal, closingEdge, edgeB }, new Polyline { p1.loc, p3.loc, p4.loc, p1.loc }));
                        if (closingEdge.next == null)
                            closingEdge.prev = pf;
                        else
                            closingEdge.next = pf;
                        if (edgeB.next == null)
                            edgeB.prev = pf;
                        else
                            edgeB.next = pf;
                        // The diagonal was created with the first triangle as its host, and next
                        // becomes the second triangle.
                        diagonal.next = pf;
                    }
                    else
                    {
                        // A planar quad keeps all four corners and edges in one loop.
                        pf.loops.Add(new FaceLoop(pf, new List<int> { p1.index, p2.index, p3.index, p4.index }, new List<EdgeUse> { lastEdge, edgeA, nextEdge, edgeB }, new Polyline { p1.loc, p2.loc, p3.loc, p4.loc, p1.loc }));
                        if (lastEdge.next == null)
                            lastEdge.prev = pf;
                        else
                            lastEdge.next = pf;
                        if (edgeA.next == null)
                            edgeA.prev = pf;
                        else
                            edgeA.next = pf;
                        if (nextEdge.next == null)
                            nextEdge.prev = pf;
                        else
                            nextEdge.next = pf;
                        if (edgeB.next == null)
                            edgeB.prev = pf;
                        else
                            edgeB.next = pf;
                    }
                    // This pair's closing rung becomes the starting edge of the next pair.
                    lastEdge = nextEdge;
                    // A start side with several segments has those intermediate points added into
                    // the first strip face's loop, just after its first point. That keeps the loop
                    // matching the neighbour's subdivision.
                    if (i == 0 && startSide.Count > 1)
                    {
                        BrepFaceRecord f = stripFaces[0];
                        FaceLoop bl = f.loops[0];
                        List<int> points = bl.pts;
                        int p = points[0];
                        // firstB tells whether the start side touches the loop's first point at
                        // its first entry, so the side is walked from its first or its last
                        // segment.
                        bool firstB = p == startSide[0].oBegin.index || p == startSide[0].oEnd.index;
                        for (int j = 0; j < startSide.Count - 1; j++)
                        {
                            EdgeUse pt = startSide[firstB ? j : startSide.Count - j - 1];
                            if (pt.oBegin.index == p)
                            {
                                // Example: loop [p1, p2, p3, p4] with a start side of three
                                // segments gets two points inserted at positions 1 and 2, giving
                                // [p1, x, y, p2, p3, p4].
                                points.Insert(j + 1, pt.oEnd.index); bl.pPts.Insert(j + 1, pt.oEnd.loc);
                                p = pt.oEnd.index;
                            }
                            else
                            {
                                points.Insert(j + 1, pt.oBegin.index); bl.pPts.Insert(j + 1, pt.oBegin.loc);
                                p = pt.oBegin.index;
                            }
                            if (pt.next == null)
                                pt.prev = f;
                            else
                                pt.next = f;
                        }
                        // The last segment of the side is not walked by the loop, but it is still
                        // linked to this face.
                        EdgeUse ptC = startSide[firstB ? startSide.Count - 1 : 0];
                        if (ptC.next == null)
                            ptC.prev = f;
                        else
                            ptC.next = f;
                    }
                    // The same is done for a subdivided end side on the last strip face. Points go
                    // in before the last loop point.
                    if (i == n - 1 && endSide.Count > 1)
                    {
                        BrepFaceRecord f = stripFaces[stripFaces.Count - 1];
                        FaceLoop bl = f.loops[0];
                        List<int> points = bl.pts;
                        int p = points[points.Count - 1];
                        bool firstB = p == endSide[0].oBegin.index || p == endSide[0].oEnd.index;
                        // Every insertion goes at the same index, so later points end up before
                        // earlier ones. Example: [a, b, c, d] with indexB 3 becomes [a, b, c, x,
                        // d] and then [a, b, c, y, x, d], so walking back from d gives x, then y.
                        int indexB = points.Count - 1;
                        for (int j = 0; j < endSide.Count - 1; j++)
                        {
                            EdgeUse pt = endSide[firstB ? j : endSide.Count - j - 1];
                            if (pt.oBegin.index == p)
                            {
                                points.Insert(indexB, pt.oEnd.index); bl.pPts.Insert(indexB, pt.oEnd.loc);
                                p = pt.oEnd.index;
                            }
                            else
                            {
                                points.Insert(indexB, pt.oBegin.index); bl.pPts.Insert(indexB, pt.oBegin.loc);
                                p = pt.oBegin.index;
                            }
                            if (pt.next == null)
                                pt.prev = f;
                            else
                                pt.next = f;
                        }
                        // The side's remaining end segment is linked to the last strip face as
                        // well.
                        EdgeUse ptC = endSide[firstB ? endSide.Count - 1 : 0];
                        if (ptC.next == null)
                            ptC.prev = f;
                        else
                            ptC.next = f;
                    }
                }
            }
            return data;
        }
        /// <summary>
        /// Fills the band between two matching chains of edge uses, block and second, with one quad
        /// per pair. A non-planar quad becomes two triangles. The diagonal flips at half, so the
        /// split direction is mirrored across the band.
        /// </summary>
        private static void DoubleConnect(BrepTopology data, List<EdgeUse> block, EdgeUse first, List<EdgeUse> second, EdgeUse lastB, bool firstForwards, bool isForwards, bool last2previous, bool last2next, double tol)
        {
            // last holds the rung closing the previous pair. It starts at first, the edge use that
            // bounds the whole band on one end.
            EdgeUse last = first;
            int n = block.Count;
            // Example: with n=5, half=2, so pairs 0 and 1 use the nB-nSecond diagonal and pairs 2 to
            // 4 use pB-pSecond.
            int half = n / 2;
            // Rungs and diagonals of the band are hosted by a placeholder record with no data and
            // index -1.
            BrepFaceRecord host = new BrepFaceRecord(null, -1, Vector3d.Unset);
            for (int i = 0; i < n; i++)
            {
                // firstForwards and last2previous choose the walking direction of each chain, so
                // both chains advance together from the same end of the band.
                EdgeUse firstEdge = block[firstForwards ? n - i - 1 : i];
                EdgeUse secondEdge = second[last2previous ? i : n - i - 1];
                EdgeUse current = lastB;
                TopologyVertex pB = firstForwards ? firstEdge.oEnd : firstEdge.oBegin;
                TopologyVertex nB = firstForwards ? firstEdge.oBegin : firstEdge.oEnd;
                TopologyVertex pSecond = last2previous ? secondEdge.oEnd : secondEdge.oBegin;
                TopologyVertex nSecond = last2previous ? secondEdge.oBegin : secondEdge.oEnd;
                // The last pair closes on lastB instead of on a new rung.
                if (i + 1 < n)
                    current = new EdgeUse(host, nB, pSecond);
                Plane pln = new Plane(pB.loc, nB.loc, pSecond.loc);
                Point3d ptCheck = Point3d.Unset;
                pln.RemapToPlaneSpace(nSecond.loc, out ptCheck);
                // If nSecond lies off the plane of the other three corners by more than tol, the
                // quad is split into two triangles.
                if (Math.Abs(ptCheck.Z) > tol)
                {
                    if (i < half)
                    {
                        EdgeUse diagonal = new EdgeUse(host, nB, nSecond);
                        BrepFaceRecord face1 = new BrepFaceRecord(data, data.faces.Count, new Plane(nB.loc, pSecond.loc, nSecond.loc).Normal);
                        // Triangles nB, pSecond, nSecond and nSecond, pB, nB, sharing the nB to
                        // nSecond diagonal.
                        face1.loops.Add(new FaceLoop(face1, new List<TopologyVertex> { nB, pSecond, nSecond }, new List<EdgeUse> { last, secondEdge, diagonal }));
                        BrepFaceRecord face2 = new BrepFaceRecord(data, data.faces.Count, new Plane(pB.loc, pSecond.loc, nSecond.loc).Normal);
                        face2.loops.Add(new FaceLoop(face2, new List<TopologyVertex> { nSecond, pB, nB }, new List<EdgeUse> { current, firstEdge, diagonal }));
                    }
                    else
                    {
                        EdgeUse diagonal = new EdgeUse(host, pB, pSecond);
                        BrepFaceRecord face1 = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
                        // Triangles pB, nB, pSecond and pB, pSecond, nSecond, sharing the pB to
                        // pSecond diagonal.
                        face1.loops.Add(new FaceLoop(face1, new List<TopologyVertex> { pB, nB, pSecond }, new List<EdgeUse> { firstEdge, last, diagonal }));
                        BrepFaceRecord face2 = new BrepFaceRecord(data, data.faces.Count, new Plane(pB.loc, pSecond.loc, nSecond.loc).Normal);
                        face2.loops.Add(new FaceLoop(face2, new List<TopologyVertex> { pB, pSecond, nSecond }, new List<EdgeUse> { diagonal, secondEdge, current }));
                    }
                }
                else
                {
                    BrepFaceRecord face = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
                    // A planar quad keeps pB, nB, pSecond and nSecond in one loop with its four
                    // edges.
                    face.loops.Add(new FaceLoop(face, new List<TopologyVertex> { pB, nB, pSecond, nSecond }, new List<EdgeUse> { firstEdge, last, secondEdge, current }));
                }
                last = current;
            }
        }
        /// <summary>
        /// Replaces a side made of two segments, pre-p1-p2 and p2-p3-post in order, with three
        /// triangles: pre-p1-p2, pre-p2-post and p2-p3-post. The new edge post-pre is returned to
        /// stand in for the whole side.
        /// </summary>
        private static EdgeUse DividePlanarEdge(BrepTopology data, TopologyVertex pre, TopologyVertex p1, TopologyVertex p2, TopologyVertex p3, TopologyVertex post, EdgeUse pt1, EdgeUse pt2, EdgeUse pt3, EdgeUse pt4)
        {
            Plane pln = new Plane(pre.loc, p1.loc, p2.loc);
            BrepFaceRecord f1 = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
            // The first diagonal joins p2 back to pre. It is hosted by f1 and gets f2 as next once
            // f2 exists.
            EdgeUse diagonal1 = new EdgeUse(f1, p2, pre);
            f1.loops.Add(new FaceLoop(f1, new List<int> { pre.index, p1.index, p2.index }, new List<EdgeUse> { pt1, pt2, diagonal1 }, new Polyline { pre.loc, p1.loc, p2.loc, pre.loc }));
            pln = new Plane(pre.loc, p2.loc, post.loc);
            BrepFaceRecord f2 = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
            EdgeUse diagonal2 = new EdgeUse(f2, p2, post);
            // result runs post to pre and is hosted by f2. Its next is left unset, so the face
            // that later uses it as a side can set itself there.
            EdgeUse result = new EdgeUse(f2, post, pre);
            diagonal1.next = f2;
            f2.loops.Add(new FaceLoop(f2, new List<int> { pre.index, p2.index, post.index }, new List<EdgeUse> { diagonal1, diagonal2, result }, new Polyline { pre.loc, p2.loc, post.loc, pre.loc }));
            pln = new Plane(p2.loc, p3.loc, post.loc);
            BrepFaceRecord f3 = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
            diagonal2.next = f3;
            // The third triangle is bounded by pt3, pt4 and the second diagonal, whose next is
            // this face.
            f3.loops.Add(new FaceLoop(f3, new List<int> { p2.index, p3.index, post.index }, new List<EdgeUse> { pt3, pt4, diagonal2 }, new Polyline { p2.loc, p3.loc, post.loc, p2.loc }));
            return result;
        }
        /// <summary>
        /// Faceted form of a four-sided torus patch. Intermediate arcs through the section circle
        /// are added between the two opposite sides, then each band is filled with DoubleConnect.
        /// Returns false when the patch has no matching subdivisions or the cut plane does not give
        /// exactly one curve.
        /// </summary>
        private static bool TorusBrep(BrepFace face, Torus torus, BrepTopology data, IfcRepresentationItem.GeometryOptions options, int okPossibility, Dictionary<int, List<EdgeUse>> existing)
        {
            // Only the first loop's trims are read, and only a four-sided patch is handled. Any
            // other trim count returns false.
            BrepTrimList trims = face.Loops[0].Trims;
            if (trims.Count == 4)
            {
                double tol = options.Tolerance;
                Plane basePlane = torus.Plane;
                BrepFaceRecord pface = new BrepFaceRecord(null, -1, Vector3d.Unset);
                BrepTrim t0 = trims[0], t1 = trims[1], t2 = trims[2], t3 = trims[3];
                if (t0.Edge == null || t1.Edge == null || t2.Edge == null || t3.Edge == null)
                    return false;
                // Boxes are taken in the torus plane's coordinates, so Max.Z - Min.Z is a side's
                // extent along the torus axis.
                BoundingBox bb0 = t0.GetBoundingBox(basePlane);
                BoundingBox bb1 = t1.GetBoundingBox(basePlane);
                // Rotates the trims so t0 is the side with the larger height along the torus plane
                // normal.
                if (bb1.Max.Z - bb1.Min.Z < bb0.Max.Z - bb0.Min.Z)
                {
                    t0 = trims[1];
                    t1 = trims[2];
                    t2 = trims[3];
                    t3 = trims[0];
                }
                List<EdgeUse> edge0 = SetupLoop(t0.Edge, data, pface, options, okPossibility, existing);
                if (edge0 == null || edge0.Count == 0)
                    return false;

                List<EdgeUse> edge1 = SetupLoop(t1.Edge, data, pface, options, okPossibility, existing);
                if (edge1 == null || edge1.Count == 0)
                    return false;
                List<EdgeUse> edge2 = SetupLoop(t2.Edge, data, pface, options, okPossibility, existing);
                if (edge2 == null || edge2.Count == 0)
                    return false;
                List<EdgeUse> edge3 = SetupLoop(t3.Edge, data, pface, options, okPossibility, existing);
                if (edge3 == null || edge3.Count == 0)
                    return false;
                bool e0Rev = t0.IsReversed(), e1Rev = t1.IsReversed(), e2Rev = t2.IsReversed(), e3Rev = t3.IsReversed();
                // Opposite sides must be divided into the same number of segments, 0 with 2 and 1
                // with 3, or the bands cannot be paired.
                if (edge0.Count != edge2.Count || edge3.Count != edge1.Count)
                    return false;
                Point3d pt03d = t0.Edge.PointAtNormalizedLength(0.5);
                Point3d pt23d = t2.Edge.PointAtNormalizedLength(0.5);
                Point3d pt13d = t1.Edge.PointAtNormalizedLength(0.5);
                Point3d pt33d = t3.Edge.PointAtNormalizedLength(0.5);

                // The plane passes through the midpoints of sides 0 and 2 and the middle of sides
                // 1 and 3. It cuts the face in one curve, which fixes the arc each interior rung
                // follows.
                Plane planeCheck = new Plane(pt03d, pt23d, pt13d + 0.5 * (pt33d - pt13d));
                Curve[] cs;
                Point3d[] pts;
                Intersection.BrepPlane(face.ToBrep(), planeCheck, options.Tolerance, out cs, out pts);
                if (cs == null || cs.Length != 1)
                    return false;
                Curve cmajor = cs[0];
                // n0 is the segment count across each rung, n1 the number of bands. Example: n1 =
                // 4 gives three new rungs in the loop plus one final band to side 2.
                int n0 = edge0.Count, n1 = edge1.Count;
                List<EdgeUse> edgeM0 = edge0;
                bool edgeM0Rev = e0Rev;
                for (int i = 0; i < n1 - 1; i++)
                {
                    // Sides 1 and 3 are walked in opposite senses, so pb and pn are the matching
                    // division points on either end of one rung.
                    EdgeUse e1 = edge1[e1Rev ? n1 - 1 - i : i];
                    EdgeUse e3 = edge3[e3Rev ? i : n1 - 1 - i];
                    TopologyVertex pb = e1Rev ? e1.oBegin : e1.oEnd;
                    TopologyVertex pn = e3Rev ? e3.oEnd : e3.oBegin;
                    double t = 0;
                    // The point on the cut curve closest to the midpoint of pb and pn becomes the
                    // arc's middle point, so each rung follows the torus section.
                    cmajor.ClosestPoint(pb.loc + 0.5 * (pn.loc - pb.loc), out t);
                    ArcCurve arcCurve = new ArcCurve(new Arc(pb.loc, cmajor.PointAt(t), pn.loc));
                    // DivideByCount with includeEnds false returns the n0 - 1 interior parameters,
                    // so each rung gets n0 segments like side 0. Example: n0 = 3 gives two
                    // interior points and three segments.
                    double[] ps = arcCurve.DivideByCount(n0, false);
                    List<EdgeUse> newEdge1 = new List<EdgeUse>();
                    TopologyVertex lastba = pb;
                    foreach (double p in ps)
                    {
                        Point3d pt = arcCurve.PointAt(p);
                        // Vertex key is Count + 1, the same scheme as in SetupLoop, so it does not
                        // clash with brep vertex indices.
                        int k = data.vertices.Count + 1;
                        TopologyVertex b2 = data.vertices[k] = new TopologyVertex(k, pt);
                        newEdge1.Add(new EdgeUse(pface, lastba, b2));
                        lastba = b2;
                    }
                    TopologyVertex lp = e3Rev ? e3.oEnd : e3.oBegin;
                    newEdge1.Add(new EdgeUse(pface, lastba, lp));
                    // Fills the band between the previous rung and the new one. Side 1's edge use
                    // e1 is the band's end on one side and side 3's e3 on the other.
                    DoubleConnect(data, edgeM0, e1, newEdge1, e3, edgeM0Rev, e1Rev, false, e3Rev, tol);
                    // The new rung runs from pb to pn and is treated as reversed when it becomes
                    // the first chain of the next band.
                    edgeM0 = newEdge1; edgeM0Rev = true;
                }
                // The last band links the last rung to side 2, closing on the last segments of
                // sides 1 and 3.
                DoubleConnect(data, edgeM0, e1Rev ? edge1[0] : edge1.Last(), edge2, e3Rev ? edge3.Last() : edge3.First(), true, e1Rev, e2Rev, e3Rev, tol);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Triangulates a curved face from its ordered sides. isOuterLoop[i] gives the
        /// direction of side i. Faces are cut off from the corner with the widest angle sum, planar
        /// quads where the next points allow one and triangles otherwise. It always returns true
        /// once a start corner is found.
        /// </summary>
        private static bool FromBreps(List<List<EdgeUse>> sides, Surface surface, BrepTopology data, List<bool> isOuterLoop, double tol)
        {
            if (sides.Count == 4)
            {
                // Each side of two segments is first collapsed with DividePlanarEdge. The opposite
                // sides then lose their first and last segments, which those triangles now cover.
                if (sides[0].Count == 2 && sides[2].Count == 2 && sides[1].Count == sides[3].Count)
                {
                    // The two segments of side 0 are taken in walking order, which isOuterLoop[0]
                    // picks. The neighbouring end segments of sides 3 and 1 give the vertices
                    // before and after it.
                    EdgeUse segment1 = sides[0][isOuterLoop[0] ? 1 : 0];
                    EdgeUse segment2 = sides[0][isOuterLoop[0] ? 0 : 1];
                    EdgeUse prevSideEdge = sides[3][isOuterLoop[3] ? 0 : sides[3].Count - 1];
                    EdgeUse nextSideEdge = sides[1][isOuterLoop[1] ? sides[1].Count - 1 : 0];
                    TopologyVertex preVertex = isOuterLoop[3] ? prevSideEdge.oEnd : prevSideEdge.oBegin;
                    TopologyVertex vertex1 = isOuterLoop[0] ? segment1.oEnd : segment1.oBegin;
                    TopologyVertex vertex2 = isOuterLoop[0] ? segment1.oBegin : segment1.oEnd;
                    TopologyVertex vertex3 = isOuterLoop[0] ? segment2.oBegin : segment2.oEnd;
                    TopologyVertex postVertex = isOuterLoop[1] ? nextSideEdge.oBegin : nextSideEdge.oEnd;
                    // Side 0 becomes the single edge returned by DividePlanarEdge, walked forwards
                    // from now on.
                    sides[0] = new List<EdgeUse> { DividePlanarEdge(data, preVertex, vertex1, vertex2, vertex3, postVertex, prevSideEdge, segment1, segment2, nextSideEdge) };
                    isOuterLoop[0] = true;
                    segment1 = sides[2][isOuterLoop[2] ? 1 : 0];
                    segment2 = sides[2][isOuterLoop[2] ? 0 : 1];
                    prevSideEdge = sides[1][isOuterLoop[1] ? 0 : sides[1].Count - 1];
                    nextSideEdge = sides[3][isOuterLoop[3] ? sides[3].Count - 1 : 0];
                    preVertex = isOuterLoop[1] ? prevSideEdge.oEnd : prevSideEdge.oBegin;
                    vertex1 = isOuterLoop[2] ? segment1.oEnd : segment1.oBegin;
                    vertex2 = isOuterLoop[2] ? segment1.oBegin : segment1.oEnd;
                    vertex3 = isOuterLoop[2] ? segment2.oBegin : segment2.oEnd;
                    postVertex = isOuterLoop[3] ? nextSideEdge.oBegin : nextSideEdge.oEnd;
                    sides[2] = new List<EdgeUse> { DividePlanarEdge(data, preVertex, vertex1, vertex2, vertex3, postVertex, prevSideEdge, segment1, segment2, nextSideEdge) };
                    isOuterLoop[2] = true;
                    // The end segments of sides 1 and 3 were used by the new triangles, so they
                    // are removed. Example: sides of 2, 5, 2 and 5 segments become 1, 3, 1 and 3.
                    sides[1].RemoveAt(0);
                    sides[1].RemoveAt(sides[1].Count - 1);
                    sides[3].RemoveAt(0);
                    sides[3].RemoveAt(sides[3].Count - 1);
                }
                else if (sides[1].Count == 2 && sides[3].Count == 2 && sides[0].Count == sides[2].Count)
                {
                    // The same collapse rotated by one side, for sides 1 and 3 of two segments
                    // each.
                    EdgeUse segment1 = sides[1][isOuterLoop[1] ? 1 : 0];
                    EdgeUse segment2 = sides[1][isOuterLoop[1] ? 0 : 1];
                    EdgeUse prevSideEdge = sides[0][isOuterLoop[0] ? 0 : sides[0].Count - 1];
                    EdgeUse nextSideEdge = sides[2][isOuterLoop[2] ? sides[2].Count - 1 : 0];
                    TopologyVertex preVertex = isOuterLoop[0] ? prevSideEdge.oEnd : prevSideEdge.oBegin;
                    TopologyVertex vertex1 = isOuterLoop[1] ? segment1.oEnd : segment1.oBegin;
                    TopologyVertex vertex2 = isOuterLoop[1] ? segment1.oBegin : segment1.oEnd;
                    TopologyVertex vertex3 = isOuterLoop[1] ? segment2.oBegin : segment2.oEnd;
                    TopologyVertex postVertex = isOuterLoop[2] ? nextSideEdge.oBegin : nextSideEdge.oEnd;
                    sides[1] = new List<EdgeUse> { DividePlanarEdge(data, preVertex, vertex1, vertex2, vertex3, postVertex, prevSideEdge, segment1, segment2, nextSideEdge) };
                    isOuterLoop[1] = true;
                    segment1 = sides[3][isOuterLoop[3] ? 1 : 0];
                    segment2 = sides[3][isOuterLoop[3] ? 0 : 1];
                    prevSideEdge = sides[2][isOuterLoop[2] ? 0 : sides[2].Count - 1];
                    nextSideEdge = sides[0][isOuterLoop[0] ? sides[0].Count - 1 : 0];
                    preVertex = isOuterLoop[2] ? prevSideEdge.oEnd : prevSideEdge.oBegin;
                    vertex1 = isOuterLoop[3] ? segment1.oEnd : segment1.oBegin;
                    vertex2 = isOuterLoop[3] ? segment1.oBegin : segment1.oEnd;
                    vertex3 = isOuterLoop[3] ? segment2.oBegin : segment2.oEnd;
                    postVertex = isOuterLoop[0] ? nextSideEdge.oBegin : nextSideEdge.oEnd;
                    sides[3] = new List<EdgeUse> { DividePlanarEdge(data, preVertex, vertex1, vertex2, vertex3, postVertex, prevSideEdge, segment1, segment2, nextSideEdge) };
                    isOuterLoop[3] = true;
                    sides[0].RemoveAt(0);
                    sides[0].RemoveAt(sides[0].Count - 1);
                    sides[2].RemoveAt(0);
                    sides[2].RemoveAt(sides[2].Count - 1);
                }
            }
            // first is always below zero here, so the widest-corner search always runs.
            int first = -1;
            if (first < 0)
            {
                // Starting at MinValue means the first side whose sum is greater becomes the first
                // choice.
                double max = double.MinValue;
                for (int i = 0; i < sides.Count; i++)
                {
                    EdgeUse cornerEdge = sides[i][0];
                    int prevIndex = i == 0 ? sides.Count - 1 : i - 1;
                    int nxtIndex = i == sides.Count - 1 ? 0 : i + 1;
                    EdgeUse prevC = isOuterLoop[prevIndex] ? sides[prevIndex][0] : sides[prevIndex].Last();
                    EdgeUse nextC = isOuterLoop[nxtIndex] ? sides[nxtIndex].Last() : sides[nxtIndex][0];
                    bool forwards = isOuterLoop[i];
                    // On a side with several segments, the corner lies between two segments of
                    // that side, so the next neighbour comes from the same side.
                    if (sides[i].Count > 1)
                    {
                        if (forwards)
                        {
                            cornerEdge = sides[i].Last();
                            nextC = sides[i][sides[i].Count - 2];
                            nxtIndex = i;
                        }
                        else
                        {
                            nextC = sides[i][1];
                            nxtIndex = i;
                        }
                    }
                    bool outerPrev = isOuterLoop[prevIndex]; bool outerNext = isOuterLoop[nxtIndex];
                    Vector3d v1 = (outerPrev ? prevC.oBegin.loc - prevC.oEnd.loc : prevC.oEnd.loc - prevC.oBegin.loc);
                    Vector3d v2 = (outerNext ? nextC.oBegin.loc - nextC.oEnd.loc : nextC.oEnd.loc - nextC.oBegin.loc);
                    Vector3d v3 = (forwards ? cornerEdge.oBegin.loc - cornerEdge.oEnd.loc : cornerEdge.oEnd.loc - cornerEdge.oBegin.loc);
                    // Each cross product gives the normal for the angle between the corner edge
                    // and one neighbour. The two angles are summed to score the corner.
                    Vector3d cross1 = Vector3d.CrossProduct(v1, v3); Vector3d cross2 = Vector3d.CrossProduct(v3, v2);
                    double ang1 = BasicOpenNurbs.calcAngleBetweenVectors(cross1, v1, v3), ang2 = BasicOpenNurbs.calcAngleBetweenVectors(cross2, v3, v2);
                    double tot = ang1 + ang2;
                    if (tot > max)
                    {
                        max = tot;
                        first = i;
                    }
                }
            }
            if (first < 0)
                return false;
            EdgeUse loopS = sides[first][0];
            // The start edge is removed from its side, from the end matching the side's walking
            // direction, so it is not used again.
            if (isOuterLoop[first] && sides.Count > 1)
            {
                loopS = sides[first].Last();
                sides[first].RemoveAt(sides[first].Count - 1);
            }
            else
            {
                sides[first].RemoveAt(0);
            }
            bool isOuter = isOuterLoop[first];
            // The neighbour lists are walked inward from both sides of the start edge. prevL and
            // nextL advance onto the next side whenever one is used up.
            int prev = (isOuter && sides[first].Count > 0) ? first : (first == 0 ? sides.Count - 1 : first - 1);
            int next = (!isOuter && sides[first].Count > 0) ? first : (first == sides.Count - 1 ? 0 : first + 1);
            // Working copies, so removals during the walk leave sides unchanged for the index
            // lookups.
            List<EdgeUse> prevL = new List<EdgeUse>(sides[prev]);
            List<EdgeUse> nextL = new List<EdgeUse>(sides[next]);
            bool prevE = isOuterLoop[prev];
            bool nextE = isOuterLoop[next];
            while (prevL.Count + nextL.Count > 0)
            {
                // prevPt and nextPt are the not-yet-used edge uses next to the current start edge
                // on either side, or null once that side is used up.
                EdgeUse prevPt = (prevL.Count == 0 ? null : (prevE ? prevL[0] : prevL.Last()));
                EdgeUse nextPt = (nextL.Count == 0 ? null : (nextE ? nextL.Last() : nextL[0]));
                Polyline pl = new Polyline();
                pl.Add(isOuter ? loopS.oBegin.loc : loopS.oEnd.loc);
                pl.Add(isOuter ? loopS.oEnd.loc : loopS.oBegin.loc);
                List<int> indexes = new List<int> { isOuter ? loopS.oEnd.index : loopS.oBegin.index, isOuter ? loopS.oBegin.index : loopS.oEnd.index };
                List<EdgeUse> innerLoopRE = new List<EdgeUse> { loopS };
                BrepFaceRecord innerFace = null;
                Point3d prevE2 = prevPt == null ? Point3d.Unset : (prevE ? prevPt.oEnd.loc : prevPt.oBegin.loc);
                Point3d nextS2 = nextPt == null ? Point3d.Unset : (nextE ? nextPt.oBegin.loc : nextPt.oEnd.loc);
                Point3d ptC = Point3d.Unset;
                // A quad is used when the far points of both neighbours lie in the plane of the
                // current edge within tol. Otherwise a single triangle is cut.
                if (prevE2.IsValid && nextS2.IsValid && (prevE2.DistanceTo(nextS2) > tol))
                {
                    Plane pln = new Plane(loopS.oBegin.loc, loopS.oEnd.loc, prevE2);
                    if (pln.RemapToPlaneSpace(nextS2, out ptC) && Math.Abs(ptC.Z) < tol)
                    {
                        innerFace = new BrepFaceRecord(data, data.faces.Count, pln.Normal);
                        pl.Add(nextS2);
                        indexes.Add(nextE ? nextPt.oBegin.index : nextPt.oEnd.index);
                        innerLoopRE.Add(nextPt);
                        // The new base edge runs from the next side's far point to the previous
                        // side's far point and becomes loopS for the next step.
                        innerLoopRE.Add(loopS = new EdgeUse(innerFace, nextE ? nextPt.oBegin : nextPt.oEnd, prevE ? prevPt.oEnd : prevPt.oBegin));
                        nextPt.next = innerFace;
                        pl.Add(prevE2);
                        indexes.Add(prevE ? prevPt.oEnd.index : prevPt.oBegin.index);
                        innerLoopRE.Add(prevPt);
                        prevPt.next = innerFace;
                        bool remPrev = false;
                        // When the previous list is down to its last entry, the walk moves to the
                        // side before it. It stops instead when that side is the next side or the
                        // start side.
                        if (prevL.Count <= 1)
                        {
                            prev = prev == 0 ? sides.Count - 1 : prev - 1;
                            // When prev wraps round onto next or first, the walk has met itself,
                            // so the list is cleared to end the loop.
                            if (prev == next || prev == first)
                            {
                                prevL = new List<EdgeUse>();
                                if (nextL.Count == 1)
                                {
                                    nextL = new List<EdgeUse>();
                                    remPrev = true;
                                }
                            }
                            else
                            {
                                prevL = new List<EdgeUse>(sides[prev]);
                                prevE = isOuterLoop[prev];
                            }
                        }
                        else
                        {
                            if (prevE)
                                prevL.RemoveAt(0);
                            else
                                prevL.RemoveAt(prevL.Count - 1);
                        }
                        if (!remPrev)
                        {
                            if (nextL.Count <= 1)
                            {
                                next = next == sides.Count - 1 ? 0 : next + 1;
                                if (next == prev || next == first)
                                {
                                    nextL = new List<EdgeUse>();
                                    if (prevL.Count == 1)
                                    {
                                        prevL = new List<EdgeUse>();
                                    }
                                }
                                else
                                {
                                    nextL = new List<EdgeUse>(sides[next]);
                                    nextE = isOuterLoop[next];
                                }
                            }
                            else
                            {
                                if (nextE)
                                    nextL.RemoveAt(nextL.Count - 1);
                                else
                                    nextL.RemoveAt(0);
                            }
                        }
                        pl.Add(pl[0]);
                        innerLoopRE[0].next = innerFace;
                        innerFace.loops.Add(new FaceLoop(innerFace, indexes, innerLoopRE, pl));
                        // After the first facet, loopS is built in the forward sense, so later
                        // steps read it as outer.
                        isOuter = true;
                        continue;
                    }
                }
                // Centroids of the two candidate triangles. A missing neighbour leaves its
                // centroid Unset, and so its distance stays at MaxValue.
                Point3d pC = prevPt == null ? Point3d.Unset : (loopS.oBegin.loc + loopS.oEnd.loc + prevE2) / 3.0;
                Point3d nC = nextPt == null ? Point3d.Unset : (loopS.oBegin.loc + loopS.oEnd.loc + nextS2) / 3.0;
                double prevDistance = double.MaxValue, nextDistance = double.MaxValue;
                double u, v;
                if (pC.IsValid && surface.ClosestPoint(pC, out u, out v))
                    prevDistance = surface.PointAt(u, v).DistanceTo(pC);
                if (nC.IsValid && surface.ClosestPoint(nC, out u, out v))
                    nextDistance = surface.PointAt(u, v).DistanceTo(nC);
                // With no quad possible, the triangle whose centroid lies closer to the surface is
                // chosen. Example: if the prev centroid is 0.2 off and the next centroid is 0.5
                // off, the prev side is taken.
                if ((nextPt == null) || prevDistance < nextDistance)
                {
                    Plane planeA = new Plane(isOuter ? loopS.oEnd.loc : loopS.oBegin.loc, isOuter ? loopS.oBegin.loc : loopS.oEnd.loc, prevE ? prevPt.oEnd.loc : prevPt.oBegin.loc);
                    innerFace = new BrepFaceRecord(data, data.faces.Count, planeA.Normal);
                    pl.Add(prevE ? prevPt.oEnd.loc : prevPt.oBegin.loc);
                    indexes.Add(prevE ? prevPt.oEnd.index : prevPt.oBegin.index);
                    // The new base edge runs from the base's start to the previous side's far
                    // point.
                    innerLoopRE.Add(loopS = new EdgeUse(innerFace, isOuter ? loopS.oBegin : loopS.oEnd, prevE ? prevPt.oEnd : prevPt.oBegin));
                    innerLoopRE.Add(prevPt);
                    prevPt.next = innerFace;
                    if (prevL.Count <= 1)
                    {
                        prev = prev == 0 ? sides.Count - 1 : prev - 1;
                        if (prev == next || prev == first)
                        {
                            prevL = new List<EdgeUse>();
                            if (nextL.Count == 1)
                            {
                                nextL = new List<EdgeUse>();
                            }
                        }
                        else
                        {
                            prevL = new List<EdgeUse>(sides[prev]);
                            prevE = isOuterLoop[prev];
                        }
                    }
                    else
                    {
                        if (prevE)
                            prevL.RemoveAt(0);
                        else
                            prevL.RemoveAt(prevL.Count - 1);
                    }
                }
                else
                {
                    Plane planeB = new Plane(isOuter ? loopS.oEnd.loc : loopS.oBegin.loc, isOuter ? loopS.oBegin.loc : loopS.oEnd.loc, nextE ? nextPt.oBegin.loc : nextPt.oEnd.loc);
                    innerFace = new BrepFaceRecord(data, data.faces.Count, planeB.Normal);
                    pl.Add(nextE ? nextPt.oBegin.loc : nextPt.oEnd.loc);
                    indexes.Add(nextE ? nextPt.oBegin.index : nextPt.oEnd.index);
                    innerLoopRE.Add(nextPt);
                    // The new base edge runs from the next side's far point back to the base's
                    // end.
                    innerLoopRE.Add(loopS = new EdgeUse(innerFace, nextE ? nextPt.oBegin : nextPt.oEnd, isOuter ? loopS.oEnd : loopS.oBegin));
                    nextPt.next = innerFace;
                    if (nextL.Count <= 1)
                    {
                        next = next == sides.Count - 1 ? 0 : next + 1;
                        if (next == prev || next == first)
                        {
                            nextL = new List<EdgeUse>();
                            if (prevL.Count == 1)
                            {
                                prevL = new List<EdgeUse>();
                            }
                        }
                        else
                        {
                            nextL = new List<EdgeUse>(sides[next]);
                            nextE = isOuterLoop[next];
                        }
                    }
                    else
                    {
                        if (nextE)
                            nextL.RemoveAt(nextL.Count - 1);
                        else
                            nextL.RemoveAt(0);
                    }
                }
                pl.Add(pl[0]);
                innerLoopRE[0].next = innerFace;
                innerFace.loops.Add(new FaceLoop(innerFace, indexes, innerLoopRE, pl));
                isOuter = true;
            }
            // The walk ends when both neighbour lists are empty.
            return true;
        }
        /// <summary>
        /// Converts one brep edge into a chain of edge uses, built once per edge index and then
        /// cached in existing. A second face that reaches the same edge gets the same chain, with
        /// its next set to that face. Returns null for non-curve edges, for edges shorter than
        /// options.ShortLineLength, or when the polyline split fails.
        /// </summary>
        private static List<EdgeUse> SetupLoop(BrepEdge edge, BrepTopology data, BrepFaceRecord planeHost, IfcRepresentationItem.GeometryOptions options, int okPossibility, Dictionary<int, List<EdgeUse>> existing)
        {
            // Indexes of the brep vertices at the edge's ends. The chain starts and ends on these
            // topology vertices.
            int s_i = edge.StartVertex.VertexIndex, e_i = edge.EndVertex.VertexIndex;
            double deviationTol = options.DeviationTolerance, tol = options.Tolerance;

            List<EdgeUse> edgeRE;
            if (existing.TryGetValue(edge.EdgeIndex, out edgeRE))
            {
                // A chain found here is returned as is. Each use's next is set to this caller's
                // host, so next holds the latest face that asked for the edge.
                foreach (EdgeUse o in edgeRE)
                    o.next = planeHost;
                return edgeRE;
            }
            edgeRE = new List<EdgeUse>();
            Curve curve = edge;
            if (curve == null)
                return null;
            // Returns null here, which rejects the whole curved face, rather than returning an
            // empty list.
            if (CurveApproximator.ShortLineLength(curve, tol) < options.ShortLineLength)
                return null;
            // The split uses half the deviation tolerance, which leaves room for the later
            // projection onto the face plane.
            Polyline pl = CurveApproximator.SplitIntoLines(curve, deviationTol / 2, tol, options.ShortLineLength, okPossibility, options.AngleTolerance);
            if (pl == null)
                return null;
            Point3d prev = pl[0];
            // The end vertices are shared objects in data.vertices, so moving their location here
            // also moves them for every other face that uses them.
            TopologyVertex oStart = data.vertices[s_i];
            // For a planar host, every polyline point and both end vertices are projected onto the
            // plane through the first point. This keeps the resulting face loop flat within
            // tolerance. Curved hosts have an Unset Normal, so points stay unchanged.
            Plane plnC = planeHost.Normal.IsValid ? new Plane(prev, planeHost.Normal) : Plane.Unset;
            if (plnC.IsValid)
                oStart.loc = plnC.ClosestPoint(oStart.loc);
            // Only interior polyline points become new vertices, since the two ends are the brep
            // vertices. Example: a polyline of 4 points gives 2 new vertices and 3 edge uses.
            for (int i = 1; i < pl.Count - 1; i++)
            {
                Point3d pt = pl[i];
                if (plnC.IsValid)
                    pt = plnC.ClosestPoint(pt);
                TopologyVertex newPt = null;
                // New vertex keys are Count + 1. This assumes brep vertex indices fill 0..Count-1,
                // so Count + 1 is unused. Example: with 8 brep vertices the first new key is 9.
                data.vertices[data.vertices.Count + 1] = newPt = new TopologyVertex(data.vertices.Count + 1, pt);
                edgeRE.Add(new EdgeUse(planeHost, oStart, newPt));
                oStart = newPt;
            }
            TopologyVertex oEnd = data.vertices[e_i];
            if (plnC.IsValid)
                oEnd.loc = plnC.ClosestPoint(oEnd.loc);
            // The last use closes on the brep end vertex, also projected when the host is planar.
            edgeRE.Add(new EdgeUse(planeHost, oStart, oEnd));
            return edgeRE;
        }
        /// <summary>
        /// Builds one face loop from a planar face's trims. Returns null if fewer than three edge
        /// uses result, because such a loop cannot bound a face. When orientation is true, the
        /// point, index and edge lists are all reversed together so they stay aligned.
        /// </summary>
        private static FaceLoop SetupLoop(BrepLoop loop, BrepTopology data, BrepFaceRecord planeHost, bool orientation, IfcRepresentationItem.GeometryOptions options, Dictionary<int, List<EdgeUse>> existing)
        {
            List<BrepTrim> trims = loop.Trims.ToList(); double deviationTol = options.DeviationTolerance, tol = options.Tolerance, angleTol = options.AngleTolerance;
            List<int> indexes = new List<int>();
            Polyline pl = new Polyline();
            List<EdgeUse> edges = new List<EdgeUse>();
            int first = 0;
            BrepEdge bre = trims[first].Edge;
            // Skips leading trims that have no edge. If no trim has an edge, the index runs past
            // the list and throws.
            while (bre == null)
                bre = trims[++first].Edge;
            // An inner loop made of curved edges is tested as a full circle. If it is one, it is
            // built once as a single polyline, so every face that shares the hole uses the same
            // vertices.
            if (loop.LoopType == BrepLoopType.Inner && trims.Count > 1 && !bre.IsLinear(tol))
            {
                Arc arc = Arc.Unset, arc2 = Arc.Unset;
                // The first edge with an edge is tested as an arc, either directly or by fitting
                // its NURBS form.
                if (bre.TryGetArc(out arc, deviationTol) || CurveApproximator.TryFitArc(bre.ToNurbsCurve(), deviationTol, tol, angleTol, out arc))
                {
                    int[] adjacentFaces = bre.AdjacentFaces();
                    // A circular hole edge is taken to border exactly two faces, this one and
                    // otherFace. Any loop edge that touches a third face cancels the circle path.
                    int otherFace = adjacentFaces[0] == loop.Face.FaceIndex ? adjacentFaces[1] : adjacentFaces[0];
                    bool isCircle = true;
                    List<BrepEdge> loopEdges = trims.Select(x => x.Edge).ToList();
                    // Every later edge must be an arc with the same centre and radius within
                    // deviationTol, and may border only this face and otherFace.
                    foreach (BrepEdge e in loopEdges.Skip(first + 1))
                    {
                        if (e == null)
                            continue;
                        if (!(e.TryGetArc(out arc2, deviationTol) || CurveApproximator.TryFitArc(e, deviationTol, tol, angleTol, out arc2))
                            || arc.Center.DistanceTo(arc2.Center) > deviationTol || Math.Abs(arc.Radius - arc2.Radius) > deviationTol)
                        {
                            isCircle = false;
                            break;
                        }
                        foreach (int faceIndex in e.AdjacentFaces())
                        {
                            if (faceIndex != otherFace && faceIndex != loop.Face.FaceIndex)
                            {
                                isCircle = false;
                                break;
                            }
                        }
                    }
                    if (isCircle)
                    {
                        edges = new List<EdgeUse>();
                        Polyline polyline = new Polyline();
                        List<int> loopIndexes = new List<int>();
                        // When the circle was already set up from the other face, its stored edge
                        // uses are reused in trim order. That keeps the shared vertices identical
                        // on both sides.
                        if (existing.ContainsKey(bre.EdgeIndex))
                        {
                            foreach (BrepTrim trim in trims)
                            {
                                BrepEdge edge = trim.Edge;
                                if (edge == null)
                                    continue;
                                List<EdgeUse> lEdge = existing[edge.EdgeIndex];
                                if (lEdge.Count == 0)
                                    continue;
                                // lReversed starts from whether the trim is reversed.
                                bool lReversed = trim.IsReversed();
                                // A reversed face flips the sense of each trim. The stored uses
                                // are then walked end-to-begin instead of begin-to-end.
                                if (orientation)
                                    lReversed = !lReversed;
                                if (lReversed)
                                {
                                    // Walking a reversed chain, each use contributes its end
                                    // point, so the polyline follows the trim direction.
                                    foreach (EdgeUse e1 in Enumerable.Reverse(lEdge))
                                    {
                                        loopIndexes.Add(e1.oEnd.index);
                                        polyline.Add(e1.oEnd.loc);
                                        e1.next = planeHost;
                                        edges.Add(e1);
                                    }
                                }
                                else
                                {
                                    foreach (EdgeUse e1 in lEdge)
                                    {
                                        loopIndexes.Add(e1.oBegin.index);
                                        polyline.Add(e1.oBegin.loc);
                                        e1.next = planeHost;
                                        edges.Add(e1);
                                    }
                                }
                            }
                            // Closes the polyline on its first point and returns the loop built
                            // from the stored uses.
                            if (loopEdges.Count > 0)
                            {
                                polyline.Add(polyline[0]);
                                return new FaceLoop(planeHost, loopIndexes, edges, polyline);
                            }
                        }
                        // The circle polyline starts at the seam vertex on otherFace. The divided
                        // circle then shares that vertex with the seam edge instead of adding a
                        // new point.
                        foreach (BrepTrim trim in loop.Brep.Faces[otherFace].OuterLoop.Trims)
                        {
                            if (trim.TrimType == BrepTrimType.Seam)
                            {
                                BrepEdge seam = trim.Edge;
                                if (seam != null)
                                {
                                    // The seam end closer to the circle centre is the one used as
                                    // the circle's start vertex.
                                    bool fromStart = seam.PointAtStart.DistanceTo(arc.Center) < seam.PointAtEnd.DistanceTo(arc.Center);
                                    Vector3d xAxis = (fromStart ? seam.PointAtStart : seam.PointAtEnd) - arc.Center;
                                    // The circle's x axis points from the centre to that vertex,
                                    // so the polyline starts exactly there. Division uses half the
                                    // deviation tolerance.
                                    polyline = CurveApproximator.ArcToPolyline(new Arc(new Circle(new Plane(arc.Center, xAxis, Vector3d.CrossProduct(arc.Plane.Normal, xAxis)), arc.Radius), ggBasic.TWOPI), 1, deviationTol / 2);
                                    TopologyVertex start = data.vertices[fromStart ? seam.StartVertex.VertexIndex : seam.EndVertex.VertexIndex];
                                    loopIndexes.Add(fromStart ? seam.StartVertex.VertexIndex : seam.EndVertex.VertexIndex);
                                    // Interior polyline points become new topology vertices, and
                                    // the last use closes back on the seam vertex.
                                    for (int i = 1; i < polyline.Count - 1; i++)
                                    {
                                        TopologyVertex vertex = new TopologyVertex(data.vertices.Count + 1, polyline[i]);
                                        data.vertices[vertex.index] = vertex;
                                        edges.Add(new EdgeUse(planeHost, start, vertex));
                                        loopIndexes.Add(vertex.index);
                                        start = vertex;
                                    }
                                    edges.Add(new EdgeUse(planeHost, start, data.vertices[fromStart ? seam.StartVertex.VertexIndex : seam.EndVertex.VertexIndex]));
                                    // The whole circle is stored under the first edge. The other
                                    // loop edges get empty lists, so later lookups find them but
                                    // add no extra segments.
                                    existing[bre.EdgeIndex] = edges;
                                    foreach (BrepEdge e in loopEdges.Skip(1))
                                    {
                                        if (e != null)
                                            existing[e.EdgeIndex] = new List<EdgeUse>();
                                    }
                                    // If the first trim is reversed, the polyline and index list
                                    // are reversed to follow it.
                                    if (trims[0].IsReversed())
                                    {
                                        polyline.Reverse();
                                        loopIndexes.Reverse();
                                    }
                                    return new FaceLoop(planeHost, loopIndexes, edges, polyline);
                                }
                            }
                        }
                    }
                }
            }
            foreach (BrepTrim trim in trims)
            {
                BrepEdge edge = trim.Edge;
                if (edge == null)
                    continue;
                // Planar faces always pass 1 as okPossibility. Edges that give no chain are left
                // out of the loop.
                List<EdgeUse> lEdge = SetupLoop(edge, data, planeHost, options, 1, existing);
                if (lEdge != null)
                {
                    // Example: a chain a→b, b→c on a reversed trim gives points c then b, with
                    // uses b→c then a→b.
                    if (trim.IsReversed())
                    {
                        foreach (EdgeUse e1 in Enumerable.Reverse(lEdge))
                        {
                            pl.Add(e1.oEnd.loc);
                            indexes.Add(e1.oEnd.index);
                            edges.Add(e1);
                        }
                    }
                    else
                    {
                        foreach (EdgeUse e1 in lEdge)
                        {
                            pl.Add(e1.oBegin.loc);
                            indexes.Add(e1.oBegin.index);
                            edges.Add(e1);
                        }
                    }
                }
            }
            if (edges.Count < 3)
                return null;
            // The polyline is closed on its first point. indexes and edges stay open.
            pl.Add(pl[0]);
            if (orientation)
            {
                pl.Reverse();
                indexes.Reverse();
                edges.Reverse();
            }
            return new FaceLoop(planeHost, indexes, edges, pl);
        }
        #endregion

        internal void CollectPoints(List<Point3d> vertices, NodeOctree ocTree)
        {
            // Vertices come from each face's GetVertices at the database tolerance.
            double tol = Database.Tolerance;
            foreach (var item in CfsFaces)
            {
                foreach (Point3d pt in item.GetVertices(tol))
                {
                    // Only points with no match in the tree are appended. Each tree key is the
                    // point's index in vertices, so callers can map tree hits to list positions.
                    if (ocTree.FindEqual(pt) == null)
                    {
                        ocTree.Add(vertices.Count, pt);
                        vertices.Add(pt);
                    }
                }
            }
        }
        internal override List<IfcRepresentationItem> OptimizeGeometry(IfcRepresentationItem.GeometryOptimizeOptions options)
        {
            // The mesh is rebuilt and the original topology and faces are recorded once, before
            // optimizing, so they survive later runs.
            ToMesh(new MeshingParameters() { Tolerance = options.DeviationTolerance });
            if (mOriginalBrep == null)
            {
                mOriginalBrep = new BrepTopology(this);
                mOriginalFaces = CfsFaces;
            }
            NodeOctree ocTree = new NodeOctree(Database.Tolerance);
            List<IfcFace> faces = OptimizeFaces(options, ocTree);
            // OptimizeFaces returns null, so this returns here and mCfsFaces is not replaced.
            if (faces == null)
                return null;
            mCfsFaces = new SET<IfcFace>(faces);
            return null;
        }
        internal List<IfcFace> OptimizeFaces(IfcRepresentationItem.GeometryOptimizeOptions options, NodeOctree ocTree)
        {
            // Optimizes only once per instance, and always returns null, so callers keep the
            // current face list.
            if (mOptimized)
                return null;
            mOptimized = true;
            // Each non-null face is optimized in place with one shared tree passed to every face.
            foreach (IfcFace face in CfsFaces)
            {
                if (face != null)
                    face.Optimize(options, ocTree);
            }
            return null;
        }
        public void setMesh(ref Mesh mesh, double tol, NodeOctree ocTree)
        {
            // mesh is passed by ref but not reassigned. Each face adds itself through AddToMesh
            // with the shared tree.
            foreach (var item in CfsFaces)
                item.AddToMesh(mesh, tol, ocTree);
        }
        internal List<List<Curve>> GetFaceBoundCurves(double tol)
        {
            List<List<Curve>> list = new List<List<Curve>>(mCfsFaces.Count);
            foreach (var face in CfsFaces)
            {
                // One inner list per face, with one curve per bound in bound order, each made at
                // tol.
                list.Add(face.Bounds.ToList().ConvertAll<Curve>(x => x.Bound.ToCurve(tol)));
            }
            return list;
        }
        /// <summary>
        /// Planar ngons are kept only when the copied mesh stays valid. Otherwise the plain
        /// triangle mesh is returned.
        /// </summary>
        protected override Mesh getMeshWorker(IfcRepresentationItem.GeometryGenerateOptions options)
        {
            Mesh mesh = new Mesh();
            double tol = options.Tolerance;
            NodeOctree ocTree = new NodeOctree(tol);
            // One tree is shared by all faces, so AddToMesh receives the same tree for every face.
            foreach (var item in CfsFaces)
                item.AddToMesh(mesh, tol, ocTree);
            // A set that adds no mesh faces returns null rather than an empty mesh.
            if (mesh.Faces.Count == 0)
                return null;
            // The ngons are added to a copy, so the plain triangle mesh is still there to return
            // if the copy ends up invalid.
            Mesh ret = mesh.DuplicateMesh();
            if (ret.Ngons.AddPlanarNgons(tol) > 0)
            {
                if (ret.IsValid)
                    return ret;
            }
            return mesh;
        }
        /// <summary>
        /// Works only for faces with one poly-loop bound of at most 4 entries. Otherwise it returns
        /// null.
        /// </summary>
        private Mesh FacedMesh_m(double tol)
        {
            Mesh mesh = new Mesh();
            NodeOctree ocTree = new NodeOctree(tol);
            foreach (var item in CfsFaces)
            {
                // A single face that fails any check makes the whole method return null. Example:
                // a face with a hole, or a poly loop whose Polygon has five entries.
                if (item.Bounds.Count > 1)
                    return null;
                IfcPolyLoop loop = item.Bounds.First().Bound as IfcPolyLoop;
                if (loop == null)
                    return null;
                if (loop.Polygon.Count > 4)
                    return null;
                item.AddToMesh(mesh, tol, ocTree);
            }
            if (mesh.Faces.Count == 0)
                return null;
            Mesh ret = mesh.DuplicateMesh();
            if (ret.Ngons.AddPlanarNgons(tol) > 0)
            {
                if (ret.IsValid)
                    return ret;
            }
            return mesh;
        }

        /// <summary>
        /// Tries merging coplanar mesh faces into polygon faces first. Any failure falls back to
        /// one face per mesh face.
        /// </summary>
        internal static List<IfcFace> MeshToIfcFaces(DatabaseIfc db, Mesh m, GeometryToIfcOptions options, List<int> entities)
        {
            List<IfcFace> faces = new List<IfcFace>();
            if (options.MergeMeshCoPlanarFaces)
            {
                try
                {
                    // The planar tolerance is the database tolerance, but never more than 1e-7.
                    List<List<Polyline>> pls = MeshBuilder.ExtractPlanarRegions(m, true, Math.Min(db.Tolerance, 1e-7));
                    if (pls != null)
                    {
                        NodeOctree ocEval = new NodeOctree(db.Tolerance);
                        foreach (List<Polyline> pl in pls)
                        {
                            // In each region, the first polyline is the outer bound and the rest
                            // are inner bounds. ocEval is shared, so regions that touch can share
                            // points.
                            IfcFaceOuterBound outer = new IfcFaceOuterBound(db, pl[0], ocEval, entities);
                            if (pl.Count == 1)
                                faces.Add(new IfcFace(outer));
                            else
                            {
                                List<IfcFaceBound> bounds = new List<IfcFaceBound> { outer };
                                bounds.AddRange(pl.Skip(1).Select(x => new IfcFaceBound(db, x, ocEval, entities)));
                                faces.Add(new IfcFace(bounds));
                            }
                        }
                        // Face ids are appended after the ids recorded for bounds and points.
                        if (entities != null)
                            entities.AddRange(faces.Select(x => x.StepId));
                        return faces;
                    }
                }
                catch (Exception)
                {
                    // Any exception discards partial faces and falls through to the per-face path.
                    // A null region list falls through the same way.
                    faces.Clear();
                }
            }
            // The mesh is copied so culling does not change the caller's mesh. CullUnused drops
            // vertices no face uses, so every point written belongs to a face.
            m = m.DuplicateMesh();
            m.Vertices.CullUnused();

            // One point per mesh vertex, in vertex order, so vertices[face.A] is the point for
            // that face index.
            List<IfcCartesianPoint> vertices = new List<IfcCartesianPoint>(m.Vertices.Count);
            Point3d[] ptsM = m.Vertices.ToPoint3dArray();
            double tol = db.Tolerance;
            foreach (Point3d p in ptsM)
                vertices.Add(new IfcCartesianPoint(db, p, entities));
            for (int a = 0; a < m.Faces.Count; a++)
            {
                MeshFace face = m.Faces.GetFace(a);
                IfcPolyLoop loop = null;
                if (face.IsQuad)
                {
                    if (!options.TriangulateNonPlanarQuads)
                        loop = new IfcPolyLoop(vertices[face.A], vertices[face.B], vertices[face.C], vertices[face.D]);
                    else
                    {
                        Point3d pt1p1 = ptsM[face.A], pt1p2 = ptsM[face.B], pt1p3 = ptsM[face.C], pt1p4 = ptsM[face.D];
                        Plane pt1p = new Plane(pt1p1, pt1p2, pt1p3);
                        // A quad whose fourth point is within tol of the plane of the first three
                        // stays a quad. Otherwise it is split along its shorter diagonal into two
                        // triangles.
                        if (pt1p4.DistanceTo(pt1p.ClosestPoint(pt1p4)) < tol)
                            loop = new IfcPolyLoop(vertices[face.A], vertices[face.B], vertices[face.C], vertices[face.D]);
                        else
                        {
                            // The quad is split along its shorter diagonal. Example: A(0,0,0),
                            // B(1,0,0), C(2,1,0.5), D(0,1,0) give AC ≈ 2.29 and BD ≈ 1.41, so
                            // triangles ABD and BCD are written.
                            if (pt1p1.DistanceTo(pt1p3) > pt1p2.DistanceTo(pt1p4))
                            {
                                IfcPolyLoop loop1 = new IfcPolyLoop(vertices[face.A], vertices[face.B], vertices[face.D]);
                                IfcFaceOuterBound outer1 = new IfcFaceOuterBound(loop1, true);
                                if (entities != null)
                                {
                                    entities.Add(loop1.StepId);
                                    entities.Add(outer1.StepId);
                                }
                                faces.Add(new IfcFace(outer1));
                                loop = new IfcPolyLoop(vertices[face.B], vertices[face.C], vertices[face.D]);
                            }
                            else
                            {
                                IfcPolyLoop loop1 = new IfcPolyLoop(vertices[face.A], vertices[face.B], vertices[face.C]);
                                IfcFaceOuterBound outer1 = new IfcFaceOuterBound(loop1, true);
                                if (entities != null)
                                {
                                    entities.Add(loop1.StepId);
                                    entities.Add(outer1.StepId);
                                }
                                faces.Add(new IfcFace(outer1));
                                loop = new IfcPolyLoop(vertices[face.C], vertices[face.D], vertices[face.A]);
                            }
                        }
                    }
                }
                else
                    loop = new IfcPolyLoop(vertices[face.A], vertices[face.B], vertices[face.C]);
                IfcFaceOuterBound outer = new IfcFaceOuterBound(loop, true);
                faces.Add(new IfcFace(outer));
                try
                {
                    if (entities != null)
                    {
                        entities.Add(loop.StepId);
                        entities.Add(outer.StepId);
                    }
                }
                catch
                {
                    // If recording throws, entities is set to null, so no further ids, including
                    // the face ids at the end, are recorded.
                    entities = null;
                }
            }
            if (entities != null)
                entities.AddRange(faces.ConvertAll<int>(x => x.StepId));
            return faces;
        }
        #region BooleanClippingResult
        internal Brep GetBrep(int maxFaceBrep, bool closed, double tol, double angTol)
        {
            // tol is passed twice to the options constructor along with angTol, and the face limit
            // is set on the result.
            return GetBrepWithOptions(new IfcRepresentationItem.GeometryGenerateOptions(tol, tol, angTol) { MaxFacesFacetedAsBrep = maxFaceBrep }, closed);
        }
        /// <summary>
        /// Returns a copy of the cached brep when one exists. Sets above the face limit return
        /// null. Otherwise the clipped faces are joined, and if that fails, the face optimization
        /// is run and the join is tried again. The original faces are restored afterwards in either
        /// case.
        /// </summary>
        internal Brep GetBrepWithOptions(IfcRepresentationItem.GeometryGenerateOptions context, bool closed)
        {
            if (mBrep != null)
                return mBrep.DuplicateBrep();
            // A limit of 0 or less means no limit. Above it, only a message is printed and null is
            // returned.
            if (context.MaxFacesFacetedAsBrep > 0 && mCfsFaces.Count > context.MaxFacesFacetedAsBrep)
            {
                ggBasic.printMessage("Converting " + mCfsFaces.Count.ToString() + " IfcFaces to Brep in IfcConnectedFaceSet " + context.MaxFacesFacetedAsBrep.ToString() +  "  " + StepId.ToString());
                return null;
            }
            if (mCfsFaces.Count > 500)
                ggBasic.printMessage("Converting " + mCfsFaces.Count.ToString() + "  IfcFaces to Brep in IfcConnectedFaceSet " + StepId.ToString() + ". This may take several minutes.");
            Brep ret = Clipped2(context, closed);
            if (ret != null && ret.IsValid)
                return ret.DuplicateBrep();
            // A snapshot of the current faces, used to put them back after the trial optimization.
            List<IfcFace> faces = mCfsFaces.ToList();
            NodeOctree ocTree = new NodeOctree(Database.Tolerance);
            List<IfcFace> cfsFaces = OptimizeFaces(new IfcRepresentationItem.GeometryOptimizeOptions(context), ocTree);
            if (cfsFaces != null && cfsFaces.Count > 0)
                mCfsFaces = new SET<IfcFace>(cfsFaces);
            ret = Clipped2(context, closed);
            // The flag is cleared and the original faces are restored whether or not the second
            // try worked.
            mOptimized = false;
            CfsFaces.Clear();
            CfsFaces.AddRange(faces);
            if (ret != null)
                return ret.DuplicateBrep();
            return null;
        }

        private Brep Clipped2(IfcRepresentationItem.GeometryGenerateOptions options, bool closed)
        {
            List<IfcFace> faces = CfsFaces.ToList();
            List<Brep> bs = new List<Brep>(mCfsFaces.Count);
            foreach (IfcFace f in faces)
            {
                // Faces whose clipped brep is null are left out of the join.
                Brep b = f.Clipped(options);
                if (b != null)
                    bs.Add(b);
            }
            if (bs.Count == 0)
                return null;
            var trySolid = Brep.JoinBreps(bs, options.DeviationTolerance);
            if (trySolid != null && trySolid.Length > 0)
            {
                for (int i = 0; i < trySolid.Length; i++)
                {
                    Brep b = trySolid[i];
                    // Joined solids facing inward are flipped, so every solid returned faces
                    // outward.
                    if (b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward)
                        b.Flip();
                }
                // A single joined piece is cached and returned directly, not as a copy.
                if (trySolid.Length == 1)
                    return mBrep = trySolid[0];
                // Merges the joined pieces only when there are fewer than max(10, Count/20) of
                // them. Example: 400 faces allows up to 19 pieces.
                if (trySolid.Length < Math.Max(10, mCfsFaces.Count / 20))
                {
                    mBrep = Brep.MergeBreps(trySolid, options.DeviationTolerance);
                    if (mBrep != null && !mBrep.IsValid)
                        mBrep = Brep.MergeBreps(trySolid, options.Tolerance);
                }
                if (mBrep != null && mBrep.IsValid)
                    return mBrep.DuplicateBrep();
                // An invalid or missing merge result clears the cache, so the next call tries
                // again.
                mBrep = null;
            }
            return null;
        }
        internal new Mesh GenerateMesh(IfcRepresentationItem.GeometryGenerateOptions options)
        {
            double tol = options.Tolerance;
            Mesh mesh = new Mesh();
            // HighestTag starts at -1 and is used as the running vertex counter. Each new point takes
            // HighestTag + 1, and the add is expected to advance HighestTag to match, so HighestTag then equals
            // the new mesh index.
            NodeOctree ocTree = new NodeOctree(tol) { HighestTag = -1 };
            foreach (IfcFace face in CfsFaces)
            {
                List<IfcFaceBound> bounds = face.GetBounds();
                // Faces with no bounds are skipped.
                if (bounds == null || bounds.Count < 1)
                    continue;
                IfcFaceBound fb = bounds[0];
                if (bounds.Count == 1)
                {
                    IfcLoop il = fb.Bound;
                    if (il == null)
                        continue;
                    Polyline pl = il.Polyline(tol);
                    if (pl == null)
                        continue;
                    // A bound with orientation false is reversed, so every polyline runs in the
                    // face's sense.
                    if (!fb.Orientation)
                        pl.Reverse();
                    pl = CurveApproximator.RemoveCollinear(pl, tol);
                    // A closed polyline with under 4 points has fewer than 3 distinct vertices, so
                    // it is skipped. One with 4 or 5 points becomes a triangle or quad directly.
                    if (pl.Count < 4)
                        continue;
                    // Example: a closed polyline of 5 points has 4 distinct corners and becomes a
                    // quad. One of 4 points becomes a triangle.
                    if (pl.Count < 6)
                    {
                        List<int> addMesh = new List<int>();
                        foreach (Point3d p in pl.Take(pl.Count - 1))
                        {
                            TreeNode<int, PointLocation> tn = ocTree.FindEqual(p);
                            // A corner within tol of an earlier mesh vertex reuses that vertex's
                            // index.
                            if (tn != null)
                                addMesh.Add(tn.Index);
                            else
                            {
                                ocTree.Add(ocTree.HighestTag + 1, p);
                                mesh.Vertices.Add(p);
                                addMesh.Add(ocTree.HighestTag);
                            }
                        }
                        if (addMesh.Count == 3)
                            mesh.Faces.AddFace(addMesh[0], addMesh[1], addMesh[2]);
                        else
                            mesh.Faces.AddFace(addMesh[0], addMesh[1], addMesh[2], addMesh[3]);
                        continue;
                    }
                    // Larger polygons go through a planar brep. That brep is used only when
                    // exactly one piece comes back, and it may stay null.
                    Brep[] breps = BrepBuilder.CreatePlanarBreps(new PolylineCurve(pl), tol);
                    Brep brep = null;
                    if (breps != null && breps.Length == 1)
                        brep = breps[0];
                    // If no plane can be fitted within tol, the face is reported and skipped.
                    Plane pln = CurveApproximator.GetPlane(pl, tol);
                    if (pln.IsValid)
                    {
                        string str = "";
                        MeshBuilder.AddBrep(brep, pln, pl, new List<IEnumerable<Point3d>>() { pl }, ocTree, new MeshBuilder.PlanarizeOptions(tol) { PlanarTolerance = tol, useEveryBrepVertex = false }, ref mesh, ref str);
                        continue;
                    }
                    ggBasic.printMessage("unable to set pl for: " + face.ToString());
                }
                else
                {
                    List<Polyline> pls = new List<Polyline>();
                    foreach (IfcFaceBound fb2 in bounds)
                    {
                        IfcLoop il = fb2.Bound;
                        if (il == null)
                            continue;
                        Polyline pl = il.Polyline(tol);
                        if (pl == null)
                            continue;
                        if (!fb2.Orientation)
                            pl.Reverse();
                        pls.Add(pl);
                    }
                    // The first planar brep is used when any come back, and it may stay null.
                    Brep[] breps = BrepBuilder.CreatePlanarBreps(pls, tol);
                    Brep brep = null;
                    if (breps != null && breps.Length > 0)
                        brep = breps[0];
                    // The plane comes from the first bound, which is taken to be the outer one.
                    Plane pln = CurveApproximator.GetPlane(pls[0], tol);
                    string str = "";
                    MeshBuilder.AddBrep(brep, pln, pls.SelectMany(x => x), pls, ocTree, new MeshBuilder.PlanarizeOptions(tol) { PlanarTolerance = tol, useEveryBrepVertex = false }, ref mesh, ref str);
                }
            }
            // adjustMesh finishes the mesh with the generate options before it is returned.
            adjustMesh(mesh, options);
            return mesh;
        }
        #endregion
        #endregion
    }
}
