/*
 * Forms the common base for physical built elements and adds the geometry helpers its subclasses
 * build on. The getAreaProfile overloads turn a planar face, polyline or curve into a profile and
 * a plane, then place the element at that plane, shifted along its normal by an offset.
 * setStandardCase extrudes a profile by a material layer set's thickness, clips it and places it
 * at a plane, so a caller can pass the plane from one step to the next. RebuildProfileGeometry,
 * which acts on beams, members, columns and piles only, and GetAnalysisLine both read the current
 * representation through FindAxisAndSolid.
 */
using System;
using Rhino.Geometry;
using ZenviNia.STEP;
using System.Collections.Generic;
using ZenviNia.Geometry;
namespace ZenviNia.Ifc
{
    [Serializable]
    public class IfcBuiltElement : IfcElement
    {
        protected IfcBuiltElement() : base() { }
        public IfcBuiltElement(DatabaseIfc db) : base(db) { }
        protected IfcBuiltElement(DatabaseIfc db, IfcBuiltElement e, DuplicateOptions options) : base(db, e, options) { }
        public IfcBuiltElement(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape r) : base(host, p, r) { }
        public IfcBuiltElement(IfcProduct host, IfcMaterialProfileSetUsage profile, IfcAxis2Placement3D placement, double length) : base(host, profile, placement, length) { }
        public IfcBuiltElement(IfcProduct host, IfcMaterialProfileSetUsage profile, IfcAxis2Placement3D placement, Tuple<double, double> arcOrigin, double arcAngle) : base(host, profile, placement, arcOrigin, arcAngle) { }
        /// <summary>
        /// Replaces a body made wholly of faceted breps with optimized geometry. A catalogue
        /// profile named by the element's STRUCTURAL SECTION DESCRIPTION property becomes the
        /// nominated profile when the catalogue has it. Example: one shape model holding a single
        /// faceted brep, plus that property, gives one OptimizeGeometry call whose first result, if
        /// geometric, becomes the body. Without the property nothing changes.
        /// </summary>
        internal void RebuildProfileGeometry()
        {
            IfcBeam beam = this as IfcBeam;
            if (beam != null || this is IfcMember || this is IfcColumn || this is IfcPile)
            {
                Plane pln = Plane.Unset;
                IfcSweptAreaSolid sweptSolid = null;
                List<IfcBooleanOperand> operands = new List<IfcBooleanOperand>();
                // FindAxisAndSolid fills pln and sweptSolid from the current representation; an
                // extruded solid takes the first branch and nothing is rebuilt for it.
                FindAxisAndSolid(ref pln, ref sweptSolid, operands);
                IfcExtrudedAreaSolid extrusion = sweptSolid as IfcExtrudedAreaSolid;
                if (extrusion != null)
                {
                    IfcArbitraryClosedProfileDef closedProfile = extrusion.SweptArea as IfcArbitraryClosedProfileDef;
                    if (closedProfile != null)
                    {
                        string name = closedProfile.Name;
                        if (string.IsNullOrEmpty(name))
                        {
                            // With no profile name, the section description property is searched
                            // instead; names are compared ignoring case, and the first match wins.
                            foreach (IfcPropertySingleValue property in Extract<IfcPropertySingleValue>())
                            {
                                if (string.Compare(property.Name, "STRUCTURAL SECTION DESCRIPTION", true) == 0)
                                {
                                    name = property.NominalValue.Value.ToString();
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Each shape model of the representation is checked on its own.
                    foreach (IfcShapeModel shapeModel in Representation.Representations)
                    {
                        List<IfcFacetedBrep> breps = new List<IfcFacetedBrep>(shapeModel.Items.Count);
                        foreach (IfcRepresentationItem item in shapeModel.Items)
                        {
                            IfcFacetedBrep fb = item as IfcFacetedBrep;
                            if (fb != null)
                                breps.Add(fb);
                        }
                        // A model qualifies only if it is non-empty and every item is a faceted
                        // brep; a model that mixes breps with other items is skipped.
                        if (breps.Count > 0 && breps.Count == shapeModel.Items.Count)
                        {
                            // Name starts empty, so a missing property leaves this model
                            // untouched.
                            string name = "";
                            foreach (IfcPropertySingleValue property in Extract<IfcPropertySingleValue>())
                            {
                                if (string.Compare(property.Name, "STRUCTURAL SECTION DESCRIPTION", true) == 0)
                                {
                                    name = property.NominalValue.Value.ToString();
                                    break;
                                }
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                // Tolerances come from Database. A section found in
                                // StructureModel.mCatalogue is turned into a profile scaled by
                                // Database.ScaleSI to guide the optimization; if it is not found,
                                // optimization runs without a nominated profile.
                                IfcRepresentationItem.GeometryOptimizeOptions optimizeOptions = new IfcRepresentationItem.GeometryOptimizeOptions(Database);
                                ZenviNia.Structure.Props.StructBaseProperties sectionProperties = ZenviNia.Structure.StructureModel.mCatalogue.findSection(name);
                                if (sectionProperties != null)
                                    optimizeOptions.NominatedProfile = sectionProperties.createIfcProfile(Database, name, Database.ScaleSI, new List<int>());
                                // For one brep, its outer shell is optimized and ReplaceBody takes
                                // only the first item, and only if it is geometric; a null or
                                // empty result keeps the old body.
                                if (breps.Count == 1)
                                {
                                    List<IfcRepresentationItem> optimized = breps[0].Outer.OptimizeGeometry(optimizeOptions);
                                    if (optimized != null && optimized.Count > 0)
                                    {
                                        IfcGeometricRepresentationItem geometricItem = optimized[0] as IfcGeometricRepresentationItem;
                                        if (geometricItem != null)
                                            ReplaceBody(geometricItem, true);
                                    }
                                }
                                else if (breps.Count == 2)
                                {
                                    // Two breps pass silently when the section name starts with
                                    // "Circular"; otherwise a message is printed and the body is
                                    // kept, and three or more breps always print a message.
                                    if (!name.StartsWith("Circular"))
                                        ggBasic.printMessage("IfcBuiltElement has more than one business logic model: " + name + " : " + GlobalId);
                                }
                                else
                                    ggBasic.printMessage("IfcBuiltElement has more than one business logic model: " + name + " : " + GlobalId);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// These pass an axis line, arc or curve, with orientation, cardinal point and clipping
        /// planes, straight to IfcElement; only the curve form takes a tolerance.
        /// </summary>
        protected IfcBuiltElement(IfcObjectDefinition host, IfcTypeProduct type, Line l, Vector3d orient, IfcCardinalPointReference ip, List<Plane> clippings, List<int> genData) : base(host, type, l, orient, ip, clippings,genData) { }
        protected IfcBuiltElement(IfcObjectDefinition host, IfcTypeProduct type, Arc a, Vector3d orient, IfcCardinalPointReference ip, List<Plane> clippings, List<int> genData) : base(host, type, a, orient, ip, clippings, genData) { }
        protected IfcBuiltElement(IfcObjectDefinition host, IfcTypeProduct type, Curve c, Vector3d orient, IfcCardinalPointReference ip, List<Plane> clippings, double tol, List<int> genData) : base(host, type, c, orient, ip, clippings, tol, genData) { }
		/// <summary>
		/// Fills in the database's angular tolerance and calls the overload below.
		/// </summary>
		protected IfcProfileDef getAreaProfile(DatabaseIfc db, string name, Brep face, double offset, string nature, double tol, Vector3d guidance, List<int> genData, ref Plane pln)
		{
			return getAreaProfile(db, name, face, offset, nature, tol, db.ToleranceAngleRadians, guidance, genData, ref pln);
		}
		protected IfcProfileDef getAreaProfile(DatabaseIfc db, string name, Brep face, double offset, string nature, double tol, double angTol, Vector3d guidance, List<int> genData, ref Plane pln)
		{
			// The Brep must have exactly one face; otherwise the exception names the input by
			// nature.
			if (face.Faces.Count != 1)
				throw new Exception(nature + " must be Brep with one face only");
			IfcProfileDef profile = IfcArbitraryClosedProfileDef.FromPlanarFace(db, name, face, tol, angTol, guidance, genData, out pln);
			// FromPlanarFace has already built the profile and set pln, so only the placement
			// moves. Example: offset 0.3 with tol 0.001 moves the origin 0.3 along the unit ZAxis;
			// an offset of 0.0005 is ignored.
			if (Math.Abs(offset) > tol)
			{
				Vector3d v = pln.ZAxis;
				v.Unitize();
				pln = new Plane(pln.Origin + offset * v, pln.XAxis, pln.YAxis);
			}
			IfcProduct host = HostProduct();
			// With a host product the placement is made relative to its placement; otherwise a new
			// local placement sits at pln.
			ObjectPlacement = host == null ? new IfcLocalPlacement(new IfcAxis2Placement3D(db, pln, genData), genData) : host.LocalPlacementAt(pln, genData);
			return profile;
		}
		protected IfcProfileDef getAreaProfile(DatabaseIfc db, string name, Polyline p, double offset, bool forceUp, Vector3d guidance, List<int> genData, ref Plane pln)
		{
			// The plane comes from the polyline within Database.Tolerance; this overload takes no
			// tol argument.
			pln = CurveApproximator.GetPlane(p, Database.Tolerance);
            if (forceUp)
			{
				Vector3d vz = pln.ZAxis;
				// With forceUp, a normal that is mostly vertical (|Z| above 0.5) and points down
				// is flipped by negating the Y axis, which reverses ZAxis; a steeper-sideways
				// normal with Z = -0.4 is left as is.
				if (Math.Abs(vz.Z) > 0.5 && vz.Z < 0)
					pln = new Plane(pln.Origin, pln.XAxis, -pln.YAxis);
			}
			else
			{
				// Without forceUp, a valid guidance vector more than 90 degrees from the normal
				// flips the plane the same way, so the normal ends up on guidance's side.
				if (guidance.IsValid && BasicOpenNurbs.calcAngleBetweenVectors(pln.ZAxis, guidance) > Math.PI / 2)
					pln = new Plane(pln.Origin, pln.XAxis, -pln.YAxis);
			}
			// The polyline is copied and mapped into plane coordinates before any offset, so the
			// profile lies in the unshifted plane and only the placement takes the offset.
			Polyline pl = new Polyline(p);
			pl.Transform(Transform.ChangeBasis(Plane.WorldXY, pln));
			if (Math.Abs(offset) > Database.Tolerance)
			{
				Vector3d v1 = pln.ZAxis;
				v1.Unitize();
				pln = new Plane(pln.Origin + offset * v1, pln.XAxis, pln.YAxis);
			}
			IfcProduct host = HostProduct();
			ObjectPlacement = host == null ? new IfcLocalPlacement(new IfcAxis2Placement3D(db, pln, genData), genData) : host.LocalPlacementAt(pln, genData);
			return new IfcArbitraryClosedProfileDef(db, name, pl, genData);
		}
		protected IfcProfileDef getAreaProfile(DatabaseIfc db, string name, Curve c, double offset, string nature, double tol, List<int> genData, ref Plane pln)
		{
			// The curve must be planar within tol; the nature text only names the input in the
			// exception.
			if (!c.TryGetPlane(out pln, tol))
				throw new Exception(nature + " must be a planar curve");
            Vector3d vz = pln.ZAxis;
            // Any downward normal component flips the plane here; there is no 0.5 threshold as in
            // the polyline overload.
            if (vz.Z < 0)
                pln = new Plane(pln.Origin, pln.XAxis, -pln.YAxis);
            // The curve is duplicated, so the caller's curve is never transformed.
            Curve c1 = c.DuplicateCurve();
            c1.Transform(Transform.ChangeBasis(Plane.WorldXY, pln));
            if (Math.Abs(offset) > tol)
            {
                Vector3d v = pln.ZAxis;
                v.Unitize();
                pln = new Plane(pln.Origin + offset * v, pln.XAxis, pln.YAxis);
            }
            IfcProduct host = HostProduct();
            ObjectPlacement = host == null ? new IfcLocalPlacement(new IfcAxis2Placement3D(db, pln, genData), genData) : host.LocalPlacementAt(pln, genData);
            // tol is passed for both tolerances FromCurve takes.
            return IfcProfileDef.FromCurve(db, name, c1, tol, tol, genData);
		}
		/// <summary>
		/// Takes the first material association of type whose material is an IfcMaterialLayerSet;
		/// the closing break makes the while loop run once. If no layer set is found it throws;
		/// otherwise setStandardCase builds the body.
		/// </summary>
		protected void setStandardCaseAreaExtrusion(IfcProfileDef pd, IfcBuiltElementType type, double offset, bool positive, Plane pln, List<Plane> clippings, List<int> genData)
		{
			IfcMaterialLayerSet layerSet = null;
			while(layerSet == null)
			{
                foreach(IfcRelAssociates ra in type.mHasAssociations)
                {
					IfcRelAssociatesMaterial materialAssociation = ra as IfcRelAssociatesMaterial;
					if (materialAssociation == null)
						continue;
					layerSet = materialAssociation.RelatingMaterial as IfcMaterialLayerSet;
					if(layerSet != null)
						break;
                }
				break;
			}
			if(layerSet == null)
				throw new Exception("setStandardCaseAreaExtrusion found no IfcMaterialLayerSet for type " + type);
			setStandardCase(pd, layerSet, offset, positive, pln, clippings, genData);
		}
		/// <summary>
		/// Associates a layer set usage (AXIS3, sense from positive, the given offset) with this
		/// element and extrudes pd from the XY plane by ls.TotalThickness. The ids of the usage,
		/// clipping results, shape representation and product shape are appended to genData.
		/// </summary>
		protected void setStandardCase(IfcProfileDef pd, IfcMaterialLayerSet ls, double offset, bool positive, Plane pln, List<Plane> clippings, List<int> genData)
		{
			IfcMaterialLayerSetUsage layerSetUsage = new IfcMaterialLayerSetUsage(ls, IfcLayerSetDirectionEnum.AXIS3, positive ? IfcDirectionSenseEnum.POSITIVE : IfcDirectionSenseEnum.NEGATIVE, offset);
            genData.Add(layerSetUsage.StepId);
			layerSetUsage.Associate(this);
			IfcExtrudedAreaSolid body1 = new IfcExtrudedAreaSolid(pd, Plane.WorldXY, ls.TotalThickness, genData);
            if(clippings != null)
            {
                if(clippings.Count > 0)
                {
					List<Plane> lp = new List<Plane>(clippings.Count);
					{
                        // Clipping planes arrive in world coordinates and are mapped into pln's
                        // frame, where the extrusion lies, by transforming the origin and two axis
                        // points and rebuilding the plane.
                        Transform t = Transform.ChangeBasis(Plane.WorldXY, pln);
						for (int i = 0; i < clippings.Count; i++)
						{
							Plane p = clippings[i];
							Point3d o = p.Origin;
							Point3d ox = o + p.XAxis;
							Point3d oy = o + p.YAxis;
							o.Transform(t);
							ox.Transform(t);
							oy.Transform(t);
							p = new Plane(o, ox, oy);
							lp.Add(p);
						}
					}
					// Clips are chained: each IfcBooleanClippingResult takes the previous result
					// and a half-space on the next plane. Three planes give three nested results,
					// and the last one becomes the body.
					IfcBooleanClippingResult curr = new IfcBooleanClippingResult(body1, new IfcHalfSpaceSolid(Database, lp[0], false, genData));
					genData.Add(curr.StepId);
					for (int i = 1; i < lp.Count; i++)
					{
						curr = new IfcBooleanClippingResult(curr, new IfcHalfSpaceSolid(Database, lp[i], false, genData));
						genData.Add(curr.StepId);
					}
					IfcShapeRepresentation sr = new IfcShapeRepresentation(curr);
					genData.Add(sr.StepId);
					Representation = new IfcProductDefinitionShape(sr);
					genData.Add(Representation.StepId);
				}
                else
                {
					// An empty clipping list gives the plain extrusion as the body, as a null list
					// does.
					IfcShapeRepresentation sr = new IfcShapeRepresentation(body1);
					genData.Add(sr.StepId);
					Representation = new IfcProductDefinitionShape(sr);
					genData.Add(Representation.StepId);
				}
			}
            else
            {
				IfcShapeRepresentation sr = new IfcShapeRepresentation(body1);
				genData.Add(sr.StepId);
				Representation = new IfcProductDefinitionShape(sr);
				genData.Add(Representation.StepId);
			}
			// The old placement is detached from this element and disposed before the new one is
			// set, so the element ends with a single placement at pln, relative to the host when
			// there is one.
			IfcObjectPlacement oldPlacement = ObjectPlacement;
			if (oldPlacement != null)
			{
				oldPlacement.mPlacesObject.Remove(this);
				oldPlacement.Dispose(true);
			}
			IfcProduct host = HostProduct();
			ObjectPlacement = host == null ? new IfcLocalPlacement(new IfcAxis2Placement3D(Database, pln, genData), genData) : host.LocalPlacementAt(pln, genData);
		}
		/// <summary>
		/// Same search as setStandardCaseAreaExtrusion, but setRelatingType(type) runs before the
		/// layer-set check, so the type is assigned even when the exception below is thrown.
		/// </summary>
		protected void setStandardCase(IfcProfileDef pd, IfcBuiltElementType type, double offset, bool positive, Plane pln, List<Plane> clippings, List<int> genData)
		{
			IfcMaterialLayerSet layerSet = null;
			while(layerSet == null)
			{
                foreach(IfcRelAssociates ra in type.mHasAssociations)
                {
					IfcRelAssociatesMaterial materialAssociation = ra as IfcRelAssociatesMaterial;
					if (materialAssociation == null)
						continue;
					layerSet = materialAssociation.RelatingMaterial as IfcMaterialLayerSet;
					if(layerSet != null)
						break;
                }
				setRelatingType(type);
				break;
			}
			if(layerSet == null)
				throw new Exception("setStandardCase found no IfcMaterialLayerSet for type " + type);
			setStandardCase(pd, layerSet, offset, positive, pln, clippings, genData);
		}
        /// <summary>
        /// Returns the element's axis as a global line, or null when FindAxisAndSolid finds neither
        /// an axis curve nor a swept solid.
        /// </summary>
        internal IfcStructuralMember.AnalysisLineResult GetAnalysisLine(double tol)
        {
            Plane pln = Plane.Unset;
            IfcSweptAreaSolid sweptSolid = null;
            List<IfcBooleanOperand> operands = new List<IfcBooleanOperand>();
            IfcBoundedCurve b = FindAxisAndSolid(ref pln, ref sweptSolid, operands);
            IfcColumn column = this as IfcColumn;
            if(column != null)
            {
                // Only columns get a second attempt, after OptimizeItems optimizes the representation.
                if (b == null && sweptSolid == null)
                {
                    IfcProductDefinitionShape shape = Representation;
                    if (shape != null)
                    {
                        // The options take the database's length and angle tolerances and this
                        // element's mExtrusionFaceBased flag; the search then runs again on the
                        // optimized representation.
                        shape.OptimizeItems(new IfcRepresentationItem.GeometryOptimizeOptions(Database.Tolerance, Database.Tolerance, Database.ToleranceAngleRadians) { ExtrusionFaceBased = mExtrusionFaceBased });
                        b = FindAxisAndSolid(ref pln, ref sweptSolid, operands);
                    }
                }
            }
            if (b == null && sweptSolid == null)
                return null;
            // LocalToGlobal maps local geometry to world coordinates; the axis curve is
            // transformed here, while SweepAxis receives the transform.
            Transform t = LocalToGlobal();
            IfcStructuralMember.AnalysisLineResult result = new IfcStructuralMember.AnalysisLineResult(this);
            if (b != null)
            {
                // Only the end points of the generated curve are kept, so a curved axis becomes
                // its chord.
                Curve c = b.GenerateCurve(tol);
                if (c != null)
                {
                    c.Transform(t);
                    result.Line = new Line(c.PointAtStart, c.PointAtEnd);
                }
            }
            // The swept solid's axis is the fallback when the axis curve gave no valid line.
            if (!result.Line.IsValid && sweptSolid != null)
            {
                Curve c = sweptSolid.SweepAxis(t, tol);
                if (c != null)
                    result.Line = new Line(c.PointAtStart, c.PointAtEnd);
            }
            return result;
        }
    }
}
