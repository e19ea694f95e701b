/*
 * Face sets are kept as one list of coordinates plus one-based index lists that refer into it, and
 * they are turned into Rhino meshes. Each subclass supplies its faces as nested index loops
 * through FaceLoops. GenerateGeometry in the base class adds triangles and quads to the mesh
 * directly. It hands other polygons and faces with holes to planar-brep meshing. Before IFC4,
 * BuildStringSTEP writes an empty string for these entities. Extract follows the coordinates and
 * the face objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using ZenviNia.Geometry;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    // Tessellated entities exist from IFC4; before it nothing is written for them.
    [Serializable]
    public abstract class IfcTessellatedFaceSet : IfcGeometricRepresentationItem
    {
        /// <summary>
        /// This shared point list is the target of every one-based index held by the subclasses or
        /// their faces.
        /// </summary>
        internal IfcCartesianPointList3D mCoordinates;
        /// <summary>
        /// Closed is three-valued. UNKNOWN is written as "$" and also comes back as UNKNOWN from
        /// anything that is not ".T." or ".F.".
        /// </summary>
        internal IfcLogicalEnum mClosed = IfcLogicalEnum.UNKNOWN;
        public IfcCartesianPointList3D Coordinates { get { return mCoordinates; } set { mCoordinates = value; } }
        protected IfcTessellatedFaceSet() : base() { }
        /// <summary>
        /// The coordinates are copied through the target database's factory, so the copy points to
        /// a point list in that database.
        /// </summary>
        protected IfcTessellatedFaceSet(DatabaseIfc db, IfcTessellatedFaceSet s, DuplicateOptions options) : base(db, s, options) { mCoordinates = db.Factory.Duplicate(s.mCoordinates); mClosed = s.mClosed; }
        protected IfcTessellatedFaceSet(IfcCartesianPointList3D coordinates) : base(coordinates.Database) { mCoordinates = coordinates; }
        // One-based corner indices of each face, outer loop first.
        internal abstract List<List<List<int>>> FaceLoops();
        /// <summary>
        /// Builds one mesh from all faces. Each face is added as a direct triangle or quad, or as a
        /// meshed planar region.
        /// </summary>
        internal override GeometryBase GenerateGeometry(GeometryGenerateOptions options)
        {
            // Without coordinates no index can be resolved, so no geometry is made.
            if (mCoordinates == null)
                return null;
            List<Point3d> points = mCoordinates.Points();
            Mesh mesh = new Mesh();
            NodeOctree octree = new NodeOctree(options.Tolerance);
            // Every point is added, duplicates included, so mesh vertex i is always point i and
            // the one-based index k maps to vertex k-1.
            foreach (Point3d p in points)
            {
                // The octree records only the first vertex at each position, within tolerance.
                // Polygon meshing later uses it to reuse vertices at those positions.
                if (octree.FindEqual(p) == null)
                    octree.Add(mesh.Vertices.Count, p);
                mesh.Vertices.Add(p);
            }
            foreach (List<List<int>> loops in FaceLoops())
            {
                // Indices are one-based, so the outer loop (3,4,5) becomes the vertex indices
                // (2,3,4).
                List<int> outer = loops[0].ConvertAll(x => x - 1);
                // A face is skipped when any outer index is outside the point list. With 10
                // points, an index of 0 or 11 drops the face.
                if (outer.Any(x => x < 0 || x >= points.Count))
                    continue;
                // A triangle or quad with no holes goes into the mesh directly, on the vertices
                // already added.
                if (loops.Count == 1 && outer.Count == 3)
                    mesh.Faces.AddFace(outer[0], outer[1], outer[2]);
                else if (loops.Count == 1 && outer.Count == 4)
                    mesh.Faces.AddFace(outer[0], outer[1], outer[2], outer[3]);
                else if (outer.Count > 2)
                {
                    // In every loop, inner loops included, only indices that fall on a point are
                    // kept. The rest are left out of the polyline.
                    List<Polyline> pls = loops.ConvertAll(l => new Polyline(l.Where(x => x > 0 && x <= points.Count).Select(x => points[x - 1])));
                    // Each polyline is closed by repeating its first point, as the planar-brep and
                    // plane-fitting steps expect.
                    pls.ForEach(pl => pl.Add(pl[0]));
                    // The plane is fitted to the outer loop only. Holes are assumed to lie in that
                    // plane.
                    Plane plane = CurveApproximator.GetPlane(pls[0], options.Tolerance);
                    Brep[] breps = BrepBuilder.CreatePlanarBreps(pls, options.Tolerance);
                    string err = "";
                    // A face whose outer loop gives no valid plane adds nothing. A failed brep
                    // build passes null, and MeshBuilder works from the polylines and the plane.
                    if (plane.IsValid)
                        MeshBuilder.AddBrep(breps == null || breps.Length == 0 ? null : breps[0], plane, pls.SelectMany(x => x), pls, octree, new MeshBuilder.PlanarizeOptions(options.Tolerance), ref mesh, ref err);
                }
            }
            // When no face made it into the mesh, null is returned and no empty mesh is handed
            // out.
            return mesh.Faces.Count == 0 ? null : mesh;
        }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            // The coordinate list is part of this item, so Extract looks inside it as well.
            if (mCoordinates != null)
                result.AddRange(mCoordinates.Extract<T>());
            return result;
        }
        /// <summary>
        /// Writes the three-valued Closed flag as ".T.", ".F." or "$".
        /// </summary>
        protected string ClosedToString() { return mClosed == IfcLogicalEnum.TRUE ? ".T." : (mClosed == IfcLogicalEnum.FALSE ? ".F." : "$"); }
        /// <summary>
        /// Reads the text written by ClosedToString. Any other text, such as "$", gives UNKNOWN.
        /// </summary>
        protected static IfcLogicalEnum ParseClosed(string field) { return field == ".T." ? IfcLogicalEnum.TRUE : (field == ".F." ? IfcLogicalEnum.FALSE : IfcLogicalEnum.UNKNOWN); }
    }
    [Serializable]
    public class IfcTriangulatedFaceSet : IfcTessellatedFaceSet
    {
        /// <summary>
        /// Each triple holds three one-based indices into the coordinates and makes one triangle.
        /// </summary>
        internal List<Tuple<int, int, int>> mCoordIndex = new List<Tuple<int, int, int>>();
        public List<Tuple<int, int, int>> CoordIndex { get { return mCoordIndex; } }
        internal IfcTriangulatedFaceSet() : base() { }
        /// <summary>
        /// The tuples are immutable, so sharing them with the source face set is enough.
        /// </summary>
        internal IfcTriangulatedFaceSet(DatabaseIfc db, IfcTriangulatedFaceSet s, DuplicateOptions options) : base(db, s, options) { mCoordIndex.AddRange(s.mCoordIndex); }
        public IfcTriangulatedFaceSet(IfcCartesianPointList3D coordinates, List<Tuple<int, int, int>> coordIndex) : base(coordinates) { mCoordIndex.AddRange(coordIndex); }
        /// <summary>
        /// Each triangle becomes a face with one outer loop and no holes, so GenerateGeometry
        /// always takes its direct triangle branch for it.
        /// </summary>
        internal override List<List<List<int>>> FaceLoops() { return mCoordIndex.ConvertAll(x => new List<List<int>>() { new List<int>() { x.Item1, x.Item2, x.Item3 } }); }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return "";
            // The fields are coordinates, "$" for normals, Closed, the list of index triples and
            // "$" for the normal index. This follows the IFC4 attribute order.
            return ParserSTEP.LinkToString(mCoordinates) + ",$," + ClosedToString() + "," + StepList(mCoordIndex.Select(x => StepInts(new int[] { x.Item1, x.Item2, x.Item3 }))) + ",$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mCoordinates = Lookup<IfcCartesianPointList3D>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            // The normals field is read and thrown away. Only positions are kept.
            ParserSTEP.StripField(str, ref pos, len);
            mClosed = ParseClosed(ParserSTEP.StripField(str, ref pos, len));
            foreach (string s in ParserSTEP.SplitList(ParserSTEP.StripField(str, ref pos, len)))
            {
                List<int> i = ParseStepInts(s);
                // Only the first three values of each entry are kept, and each entry must hold at
                // least three values.
                mCoordIndex.Add(new Tuple<int, int, int>(i[0], i[1], i[2]));
            }
            // The trailing normal-index field is read so the position moves past it.
            ParserSTEP.StripField(str, ref pos, len);
        }
    }
    [Serializable]
    public class IfcPolygonalFaceSet : IfcTessellatedFaceSet
    {
        /// <summary>
        /// These are separate face entities, each holding its own indices into the shared
        /// coordinates.
        /// </summary>
        internal List<IfcIndexedPolygonalFace> mFaces = new List<IfcIndexedPolygonalFace>();
        public List<IfcIndexedPolygonalFace> Faces { get { return mFaces; } }
        internal IfcPolygonalFaceSet() : base() { }
        /// <summary>
        /// Each face is copied through the factory, so the copy does not share face objects with
        /// the source.
        /// </summary>
        internal IfcPolygonalFaceSet(DatabaseIfc db, IfcPolygonalFaceSet s, DuplicateOptions options) : base(db, s, options) { mFaces.AddRange(s.mFaces.ConvertAll(x => db.Factory.Duplicate(x))); }
        public IfcPolygonalFaceSet(IfcCartesianPointList3D coordinates, List<IfcIndexedPolygonalFace> faces) : base(coordinates) { mFaces.AddRange(faces); }
        /// <summary>
        /// Each face gives its own loops, outer first, so faces with voids feed their holes into
        /// the polygon branch of GenerateGeometry.
        /// </summary>
        internal override List<List<List<int>>> FaceLoops() { return mFaces.ConvertAll(x => x.Loops()); }
        protected override List<T> Extract<T>(Type type)
        {
            List<T> result = base.Extract<T>(type);
            foreach (IfcIndexedPolygonalFace face in mFaces)
                result.AddRange(face.Extract<T>());
            return result;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return "";
            // The fields are coordinates, Closed, links to the faces, and "$" for the normal
            // index.
            return ParserSTEP.LinkToString(mCoordinates) + "," + ClosedToString() + "," + ParserSTEP.ListLinksToString(mFaces) + ",$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mCoordinates = Lookup<IfcCartesianPointList3D>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
            mClosed = ParseClosed(ParserSTEP.StripField(str, ref pos, len));
            // The faces are looked up by id among the entities already read. An entity of another
            // type becomes null through the "as" cast.
            mFaces.AddRange(ParserSTEP.StripListLink(str, ref pos, len).ConvertAll(x => dictionary[x] as IfcIndexedPolygonalFace));
            ParserSTEP.StripField(str, ref pos, len);
        }
    }
    [Serializable]
    public class IfcIndexedPolygonalFace : IfcGeometricRepresentationItem
    {
        /// <summary>
        /// These are the one-based indices of the outer boundary, in winding order.
        /// </summary>
        internal List<int> mCoordIndex = new List<int>();
        public List<int> CoordIndex { get { return mCoordIndex; } }
        internal IfcIndexedPolygonalFace() : base() { }
        internal IfcIndexedPolygonalFace(DatabaseIfc db, IfcIndexedPolygonalFace f, DuplicateOptions options) : base(db, f, options) { mCoordIndex.AddRange(f.mCoordIndex); }
        public IfcIndexedPolygonalFace(DatabaseIfc db, List<int> coordIndex) : base(db) { mCoordIndex.AddRange(coordIndex); }
        /// <summary>
        /// The outer indices are returned as the only loop of a new list. Subclasses can add loops
        /// to that list without changing this face.
        /// </summary>
        internal virtual List<List<int>> Loops() { return new List<List<int>>() { mCoordIndex }; }
        /// <summary>
        /// A face with no voids writes its indices as one list, for example (1,2,3,4).
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release) { return release < ReleaseVersion.IFC4 ? "" : StepInts(mCoordIndex); }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mCoordIndex.AddRange(ParseStepInts(ParserSTEP.StripField(str, ref pos, len)));
        }
    }
    [Serializable]
    public class IfcIndexedPolygonalFaceWithVoids : IfcIndexedPolygonalFace
    {
        /// <summary>
        /// Each inner list outlines one hole in the same one-based indices as the outer loop.
        /// </summary>
        internal List<List<int>> mInnerCoordIndices = new List<List<int>>();
        public List<List<int>> InnerCoordIndices { get { return mInnerCoordIndices; } }
        internal IfcIndexedPolygonalFaceWithVoids() : base() { }
        /// <summary>
        /// The duplicate copies each inner list, so changing a hole on the copy does not touch the
        /// source.
        /// </summary>
        internal IfcIndexedPolygonalFaceWithVoids(DatabaseIfc db, IfcIndexedPolygonalFaceWithVoids f, DuplicateOptions options) : base(db, f, options) { mInnerCoordIndices.AddRange(f.mInnerCoordIndices.ConvertAll(x => new List<int>(x))); }
        /// <summary>
        /// The inner lists passed in are kept as they are, not copied.
        /// </summary>
        public IfcIndexedPolygonalFaceWithVoids(DatabaseIfc db, List<int> coordIndex, List<List<int>> innerCoordIndices) : base(db, coordIndex) { mInnerCoordIndices.AddRange(innerCoordIndices); }
        internal override List<List<int>> Loops()
        {
            // The outer loop comes first, and GenerateGeometry relies on that when it fits the
            // plane.
            List<List<int>> loops = base.Loops();
            loops.AddRange(mInnerCoordIndices);
            return loops;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return "";
            // After the outer indices comes a list of lists, for example ((5,6,7),(8,9,10)) for
            // two triangular holes.
            return base.BuildStringSTEP(release) + "," + StepList(mInnerCoordIndices.Select(x => StepInts(x)));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mInnerCoordIndices.AddRange(ParserSTEP.SplitList(ParserSTEP.StripField(str, ref pos, len)).ConvertAll(x => ParseStepInts(x)));
        }
    }
}
