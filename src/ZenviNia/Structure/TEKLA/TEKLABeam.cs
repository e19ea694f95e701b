/*
 * Converts structural beams and columns between a Tekla Structures model, Rhino geometry and IFC.
 * When reading from Tekla, the constructors switch the work plane to the part's own coordinate
 * system and read the start and end points there. They then map those points through a change of
 * basis, scaled by 0.001, and rebuild the axis as a line, or as an arc when the HAUNCH report
 * value calls for one. CreateModelPart goes the other way: it places a Tekla beam in a temporary
 * work plane whose origin is the axis start. AddToDocument sweeps or extrudes the section into a
 * Rhino solid, and ToIfcBeam builds an IFC beam; the Tekla and IFC results are cached in mPartR
 * and mElement1D, so repeat calls return the first object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GeomArc = Rhino.Geometry.Arc;
using GeomLine = Rhino.Geometry.Line;
using GeomPlane = Rhino.Geometry.Plane;
using GeomPoint3d = Rhino.Geometry.Point3d;
using GeomVector3d = Rhino.Geometry.Vector3d;
using GeomArcCurve = Rhino.Geometry.ArcCurve;
using GeomBoundingBox = Rhino.Geometry.BoundingBox;
using GeomBrep = Rhino.Geometry.Brep;
using GeomBrepFace = Rhino.Geometry.BrepFace;
using GeomCurve = Rhino.Geometry.Curve;
using GeomLineCurve = Rhino.Geometry.LineCurve;
using GeomNurbsCurve = Rhino.Geometry.NurbsCurve;
using GeomPolylineCurve = Rhino.Geometry.PolylineCurve;
using TeklaModel = Tekla.Structures.Model.Model;
using TS = Tekla.Structures;
using TeklaBeam = Tekla.Structures.Model.Beam;
using TeklaPart = Tekla.Structures.Model.Part;

namespace ZenviNia.Structure.TEKLA
{
	public class TEKLABeam : TEKLAPart, Elements.IStructBeam
	{
		#region Properties
		/// <summary>
		/// Cast by integer value to Tekla's beam type when parts are created, and compared with an
		/// existing part's type, so it decides whether an existing part is reused or deleted and
		/// recreated.
		/// </summary>
		internal TeklaType BeamType = TeklaType.BEAM;
		internal double ScaleFactor = 0;
		/// <summary>
		/// Zero for straight axes, while the arc constructor sets at least 3. A positive value
		/// makes CreateModelPart build its plane from the chord and is passed to the curved-beam
		/// macro as the segment count.
		/// </summary>
		private int mCurveSteps = 0;
		/// <summary>
		/// When null, CreateModelPart assigns a fresh default DeformingData instead.
		/// </summary>
		internal Tekla.Structures.Model.DeformingData DeformingSettings = null;
		internal bool IsIncluded = true;
		internal GeomVector3d UpVector = GeomVector3d.Unset;

		public TEKLABeam()
		{
		}
		internal TEKLABeam(Elements.IStructBeam p) : base(p)
		{
		}
		internal TEKLABeam(TEKLABeam p) : base(p)
		{
            BeamType = p.BeamType;
        }
		public TEKLABeam(int id):
			base(id)
		{
		}

		/// <summary>
		/// Reads profile, material and reference line from an existing Tekla part. The work plane
		/// is reset to global first so GetCoordinateSystem returns global axes, then set to that
		/// system for the reads that follow. A profile string not yet in mStructProps is registered
		/// as a new TeklaProfile under a hashed id, so parts with the same profile string share one
		/// section.
		/// </summary>
		internal TEKLABeam(TeklaPart b, StructureModel model, TeklaModel m) : base(b, m)
        {
			bool success = m.GetWorkPlaneHandler().SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane());
			TS.Geometry3d.CoordinateSystem csys = b.GetCoordinateSystem();
			success = m.GetWorkPlaneHandler().SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane(csys));
			Props.StructPropSec section = model.mStructProps.getByName(b.Profile.ProfileString);
			if (section == null)
            {
				section = new TeklaProfile(b.Profile.ProfileString, b.Material.MaterialString, b.Class, "", TeklaType.BEAM, (CastUnitTypeEnum)b.CastUnitType, Ifc.IfcCardinalPointReference.DEFAULT);
				section.mGuid = model.mStructProps.getHashGuid(1);
				model.mStructProps.Add(section);
            }
			if (section != null)
			{
				mSectionID = section.mGuid;
				b.Select();
                // The reference line is derived from this part's position only while the section
                // has none; the result is written to both the section and this beam.
                if (!section.mHasReferenceLine)
                {
					mReferenceLine = section.mReferenceLine = TEKLAPart.getReferenceLine(b.Position);
                }
			}
		}
		/// <summary>
		/// Runs the part constructor first, then rebuilds the axis. csys is read with the global
		/// plane current, so x1 and y1 are global directions, and the Y axis becomes mOrientation.
		/// </summary>
		internal TEKLABeam(TeklaBeam b, StructureModel model, TeklaModel m) : this((TeklaPart)b, model, m)
		{
			bool success = m.GetWorkPlaneHandler().SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane());
			TS.Geometry3d.CoordinateSystem csys = b.GetCoordinateSystem();
			GeomVector3d x1 = new GeomVector3d(csys.AxisX.X, csys.AxisX.Y, csys.AxisX.Z);
			GeomVector3d y1 = new GeomVector3d(csys.AxisY.X, csys.AxisY.Y, csys.AxisY.Z);
			x1.Unitize();
			y1.Unitize();
			mOrientation = y1;
			GeomPlane wp = new GeomPlane(new GeomPoint3d(csys.Origin.X, csys.Origin.Y, csys.Origin.Z), x1, y1);
			Rhino.Geometry.Transform transformation = Rhino.Geometry.Transform.ChangeBasis(wp, GeomPlane.WorldXY);
			success = m.GetWorkPlaneHandler().SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane(csys));
			// Start and end points are read while the part's own system is current, so they are
			// local; the change of basis between wp and world XY re-expresses them before the
			// 0.001 scale.
			b.Select();
			TS.Geometry3d.Point a = b.StartPoint;
			TS.Geometry3d.Point c = b.EndPoint;
			GeomPoint3d start = new GeomPoint3d(a.X, a.Y, a.Z);
			GeomPoint3d end = new GeomPoint3d(c.X, c.Y, c.Z);
			start.Transform(transformation);
			end.Transform(transformation);
			mAxisCurve = new GeomLineCurve(0.001 * start, 0.001 * end);
			string haunchText = "";
			b.Select();
			// The HAUNCH text is used only when longer than 10 characters: the character at index
			// 9 picks the plane of the curve, and the text from index 10 on is parsed as the
			// height, which must exceed 1 before being divided by 1000.
			if (b.GetReportProperty("HAUNCH", ref haunchText) && !string.IsNullOrEmpty(haunchText) && haunchText.Length > 10)
			{
				double heightHaunch = 0.0;
				GeomPoint3d midPt = 0.001 * start;
				if (double.TryParse(haunchText.Substring(10), out heightHaunch) && Math.Abs(heightHaunch) > 1)
				{
					heightHaunch = heightHaunch / 1000;
					GeomPlane planeHaunch;
					// With '1' the haunch lies in the plane of the X and Z axes and the height is
					// corrected by half the section width for left or right reference lines;
					// otherwise it lies in the X-Y plane and is corrected by half the depth for
					// top or bottom lines.
					if (haunchText[9] == '1')
					{
						planeHaunch = new GeomPlane(midPt, wp.XAxis, wp.ZAxis);
						if (mReferenceLine != Ifc.IfcCardinalPointReference.MID)
						{
							Props.StructPropSec props = model.mStructProps[mSectionID];
							if (props != null)
							{
								double w = props.getWidth();
								// Example: height 5 and width 0.3 with a left reference line gives
								// 5 - 0.15 = 4.85, and a right line gives 5.15. A negative height
								// is moved the opposite way, so its sign is kept.
								if (mReferenceLine == Ifc.IfcCardinalPointReference.TOPLEFT || mReferenceLine == Ifc.IfcCardinalPointReference.MIDLEFT || mReferenceLine == Ifc.IfcCardinalPointReference.BOTLEFT)
									heightHaunch += (heightHaunch > 0 ? -1 : 1) * 0.5 * w;
								else if (mReferenceLine == Ifc.IfcCardinalPointReference.TOPRIGHT || mReferenceLine == Ifc.IfcCardinalPointReference.MIDRIGHT || mReferenceLine == Ifc.IfcCardinalPointReference.BOTRIGHT)
									heightHaunch += (heightHaunch > 0 ? 1 : -1) * 0.5 * w;
							}
						}
					}
					else
					{
						planeHaunch = new GeomPlane(midPt, wp.XAxis, wp.YAxis);
						if (mReferenceLine != Ifc.IfcCardinalPointReference.MID)
						{
							Props.StructPropSec props = model.mStructProps[mSectionID];
							if (props != null)
							{
								double h = props.getDepth();
								if (mReferenceLine == Ifc.IfcCardinalPointReference.TOPLEFT || mReferenceLine == Ifc.IfcCardinalPointReference.TOPMID || mReferenceLine == Ifc.IfcCardinalPointReference.TOPRIGHT)
									heightHaunch += (heightHaunch > 0 ? -1 : 1) * 0.5 * h;
								else if (mReferenceLine == Ifc.IfcCardinalPointReference.BOTLEFT || mReferenceLine == Ifc.IfcCardinalPointReference.BOTMID || mReferenceLine == Ifc.IfcCardinalPointReference.BOTRIGHT)
									heightHaunch += (heightHaunch > 0 ? 1 : -1) * 0.5 * h;
							}
						}
					}
					// limit is half the start-to-end distance in scaled units. Only a height
					// larger than it becomes an arc, which keeps the square root below real.
					double limit = end.DistanceTo(start) / 2.0 / 1000.0;
					if (limit < Math.Abs(heightHaunch))
					{
						// rHaunch is the sagitta of a circle of radius |height| over a chord of
						// half-length limit, signed like the height. Example: a chord of 8000
						// gives limit 4, and height 5 gives 5 - sqrt(25 - 16) = 2. pt3 sits limit
						// along the haunch plane's X axis and rHaunch off it, and the arc passes
						// through start, pt3 and end.
						double rHaunch = (heightHaunch > 0 ? 1 : -1) * (Math.Abs(heightHaunch) - Math.Sqrt(Math.Pow(heightHaunch, 2) - Math.Pow(limit, 2)));
						GeomPoint3d pt3 = new GeomPoint3d(limit, rHaunch, 0);
						pt3.Transform(Rhino.Geometry.Transform.ChangeBasis(planeHaunch, GeomPlane.WorldXY));
						mAxisCurve = new GeomArcCurve(new GeomArc(mAxisCurve.PointAtStart, pt3, mAxisCurve.PointAtEnd));
					}
				}
			}
			getBooleans(b, model, m);
			// In RhinoCommon A * B applies B first, so bolts get the change of basis followed by
			// the 0.001 scale, matching the axis points.
			getBolts(b, model, m, Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, 0.001) * transformation);
			// End offsets are read after the work plane returns to global, and are kept only when
			// either end moves by more than 0.0001 after scaling.
			success = m.GetWorkPlaneHandler().SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane());
			b.Select();
			Tekla.Structures.Model.Offset offset = b.StartPointOffset;
			GeomVector3d deltaStart = new GeomVector3d(0.001 * offset.Dx, 0.001 * offset.Dy,0.001 * offset.Dz);
			offset = b.EndPointOffset;
			GeomVector3d deltaEnd = new GeomVector3d(0.001 * offset.Dx, 0.001 * offset.Dy,0.001 * offset.Dz);
			if (deltaStart.Length > 0.0001 || deltaEnd.Length > 0.0001)
				mAxisOffset = new GeomVector3d[2] { deltaStart, deltaEnd };
		}
		/// <summary>
		/// Adds the axis curve to the active Rhino document, passing its id out through guid, then
		/// builds the section solid and adds it. Returns the solid's id, or Guid.Empty when there
		/// is no section or no solid; both objects are moved by mXformToCAD, and the tolerance is
		/// scaled to match.
		/// </summary>
		internal virtual Guid AddToDocument(ref Guid guid)
		{
			Rhino.DocObjects.ObjectAttributes att = getRhinoAttributes(mName, mMaterialName, mClass);
			Rhino.Geometry.Brep b = null;
			double absoluteTolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * ZenviNia.GGRhino.GGRhino.mScaleFromCAD;
			Rhino.Geometry.Curve crv = mAxisCurve.DuplicateCurve();
			crv.Transform(ZenviNia.GGRhino.GGRhino.mXformToCAD);
			guid = Rhino.RhinoDoc.ActiveDoc.Objects.AddCurve(crv, att);
			Props.StructPropSec ps = mModel.mStructProps[mSectionID];
			if (ps != null)
			{
				// A missing or invalid end offset counts as zero; the offsets shift the axis ends
				// and the orientation point alike.
				GeomVector3d vZero = mAxisOffset != null && mAxisOffset[0].IsValid ? mAxisOffset[0] : GeomVector3d.Zero;
				GeomVector3d vOne = mAxisOffset != null && mAxisOffset[1].IsValid ? mAxisOffset[1] : GeomVector3d.Zero;
				GeomVector3d baseVec = OrientationPlane().ZAxis;
				if (mAxisCurve.IsLinear(.001))
				{
					Rhino.Geometry.Line ln = new Rhino.Geometry.Line(mAxisCurve.PointAtStart + vZero, mAxisCurve.PointAtEnd + vOne);
					// A straight beam without booleans returns the extrusion result directly and
					// skips processBrep; with booleans it is swept instead.
					if (!hasBooleans())
						return ps.getExtrusion(ln, mAxisCurve.PointAtStart + vZero + baseVec, 0, Guid.Empty, att, mCardinalPoint);
					Rhino.Geometry.LineCurve lc = new Rhino.Geometry.LineCurve(mAxisCurve.PointAtStart + vZero, mAxisCurve.PointAtEnd + vOne);
					b = ps.getSweep(lc, mAxisCurve.PointAtStart + vZero + baseVec, 0, absoluteTolerance, mCardinalPoint, true);
				}
				else
				{
					b = ps.getSweep(mAxisCurve, mAxisCurve.PointAtStart + vZero + baseVec, 0, absoluteTolerance, mCardinalPoint, true);
					if (b == null)
						return Guid.Empty;
					// Curved sweeps are split into single faces and rejoined, and the joined
					// result replaces the sweep only when it comes back as exactly one brep.
					List<Rhino.Geometry.Brep> breps = new List<Rhino.Geometry.Brep>(b.Faces.Count);
					for (int i = 0; i < b.Faces.Count; i++)
						breps.Add(b.Faces[i].DuplicateFace(false));
					Rhino.Geometry.Brep[] bs = Rhino.Geometry.Brep.JoinBreps(breps, absoluteTolerance);
					if (bs != null && bs.Length == 1)
						b = bs[0];
				}
			}
			if (b == null)
				return Guid.Empty;
			// The brep is processed in model space and only then moved by mXformToCAD.
			b = processBrep(b, absoluteTolerance, true);
			b.Transform(ZenviNia.GGRhino.GGRhino.mXformToCAD);
			return Rhino.RhinoDoc.ActiveDoc.Objects.AddBrep(b, att);
		}

		/// <summary>
		/// Shared by the line and arc constructors: type and reference line come from the section,
		/// and the orientation is stored unitized only when it is valid.
		/// </summary>
		protected TEKLABeam(Guid guid, string name, Props.StructPropSec ps, GeomVector3d orient, List<GeomPlane> cutPlanes, List<TEKLAPart> cutParts, List<TEKLABoltGroup> boltGroups)
			: base(guid, name, ps, cutPlanes, cutParts, boltGroups)
		{
			BeamType = ps.mType;
			if (orient.IsValid)
			{
				mOrientation = orient;
				mOrientation.Unitize();

			}
			mReferenceLine = ps.mReferenceLine;
		}
		internal TEKLABeam(Guid guid, string name, GeomLine ln, Props.StructPropSec ps, GeomVector3d orient, List<GeomPlane> cutPlanes, List<TEKLAPart> cutParts, List<TEKLABoltGroup> boltGroups)
			: this(guid, name, ps, orient,cutPlanes, cutParts, boltGroups)
		{
			mAxisCurve = new GeomLineCurve(ln);
			// IsParallelTo returns 1 or -1 for parallel or antiparallel, so any vertical line,
			// whichever way it runs, makes a column.
			if (ln.Direction.IsParallelTo(GeomVector3d.ZAxis) != 0)
				BeamType = TeklaType.COLUMN;
		}
		internal TEKLABeam(Guid guid, string name, GeomArc arc, int nSteps, Props.StructPropSec ps, GeomVector3d orient, List<GeomPlane> cutPlanes, List<TEKLAPart> cutParts, List<TEKLABoltGroup> boltGroups) 
			: this(guid, name,ps,orient, cutPlanes, cutParts, boltGroups)
		{
			mAxisCurve = new GeomArcCurve(arc);
			// Clamped to at least 3 steps; for example, nSteps of 0 or 2 becomes 3.
			mCurveSteps = Math.Max(3, nSteps);
		}
		internal static TEKLABeam FromId(int id)
		{
			return new TEKLABeam(id);
		}
		#endregion
		#region Methods
		/// <summary>
		/// Creates or updates the Tekla beam for this axis and returns it, or null when the axis is
		/// shorter than the tolerance, the plane is invalid or insertion fails. Once a part is
		/// cached in mPartR, later calls return it without any update.
		/// </summary>
		internal override TeklaPart CreateModelPart(TEKLAPart.GenerateOptions generateOptions)
		{
			double tolerance = generateOptions.modelTolerance;
			if (mPartR != null)
				return mPartR;
			// Endpoints are moved by mXformToValues, while the length test uses the untransformed
			// axis.
			GeomPoint3d pt = mAxisCurve.PointAtStart;
			pt.Transform(mXformToValues);
			GeomPoint3d ptEnd = mAxisCurve.PointAtEnd;
			ptEnd.Transform(mXformToValues);
			if (mAxisCurve.GetLength() < tolerance)
            {
				StructureModel.sCountFilteredComponents++;
				return null;
			}
			TS.Geometry3d.Point startPoint = new TS.Geometry3d.Point(pt.X, pt.Y, pt.Z);
			GeomPlane partPlane = OrientationPlane();
			// For arcs the plane's X axis becomes the chord and Y is Z crossed with the chord, so
			// the local beam runs straight from start to end and the macro below bends it.
			if (mCurveSteps > 0)
			{
				GeomVector3d xVec = ptEnd - pt;
				partPlane = new GeomPlane(partPlane.Origin, xVec, GeomVector3d.CrossProduct(partPlane.ZAxis, xVec));
			}
			if (!partPlane.IsValid)
			{
				ggBasic.printMessage("Invalid reference plane==>" + ToString());
				return null;
			}
			// Axes are scaled by 1000 and the work plane's origin is the start point, so the part
			// runs from (0,0,0) to (xEnd,0,0) along local X, where xEnd is the chord length.
			GeomVector3d vec3 = partPlane.XAxis * 1000;
			GeomVector3d vec4 = partPlane.YAxis * 1000;
			string modelGuid = mGuidModel.ToString();
			TS.Geometry3d.Vector x = new TS.Geometry3d.Vector(vec3.X, vec3.Y, vec3.Z);
			TS.Geometry3d.Vector y = new TS.Geometry3d.Vector(vec4.X, vec4.Y, vec4.Z);
			Tekla.Structures.Model.TransformationPlane tPln = new Tekla.Structures.Model.TransformationPlane(startPoint, x, y);

			bool success = generateOptions.model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane());
			if (!success)
				ggBasic.printMessage("Unable to set TPlane");
			success = generateOptions.model.GetWorkPlaneHandler().SetCurrentTransformationPlane(tPln);
			if (!success)
				ggBasic.printMessage("Unable to set TPlane: " + startPoint.ToString() + " x= " + vec3.ToString() + " y= " + vec4.ToString());
			TeklaBeam part = null;
			bool hasModelGuid = false;
			// An existing part found by model guid is reused unless its type differs, in which
			// case it is deleted and a new one of the right type is created.
			if (generateOptions.existingData.Beams.ContainsKey(modelGuid))
			{
				hasModelGuid = true;
				part = generateOptions.existingData.Beams[modelGuid];
				if ((int)part.Type != (int)BeamType)
				{
					part.Delete();
					hasModelGuid = false;
					part = new TeklaBeam((TeklaBeam.BeamTypeEnum)BeamType);
				}
			}
			else
				part = new TeklaBeam((TeklaBeam.BeamTypeEnum)BeamType);
			// Only points or a position differing beyond 0.0001 mark a reused part for Modify; a
			// new part takes these values and is inserted below.
			bool modify = false;
			GeomPoint3d pointStart = new GeomPoint3d(part.StartPoint.X, part.StartPoint.Y, part.StartPoint.Z);
			if (pointStart.DistanceTo(GeomPoint3d.Origin) > 0.0001)
			{
				part.StartPoint = new TS.Geometry3d.Point(0, 0, 0);
				modify = true;
			}
			GeomPoint3d pointEnd = new GeomPoint3d(part.EndPoint.X, part.EndPoint.Y, part.EndPoint.Z);
			double xEnd = ptEnd.DistanceTo(pt);
			if (pointEnd.DistanceTo(new GeomPoint3d(xEnd, 0, 0)) > 0.0001)
			{
				part.EndPoint = new TS.Geometry3d.Point(xEnd, 0, 0);
				modify = true;
			}
			if (getPosition() != part.Position)
			{
				part.Position = getPosition();
				modify = true;
			}
			if (hasModelGuid && modify)
				part.Modify();
			setPartAttributes(part);
			part.DeformingData = (DeformingSettings != null ? DeformingSettings : new Tekla.Structures.Model.DeformingData());
			if (!hasModelGuid)
			{
				if (!part.Insert())
				{
					StructureModel.sCountFilteredComponents++;
					ggBasic.printMessage("Material creation failure: " + mName);
					return null;
				}
				// New parts record the model guid in the XGUID user property when one is set.
				if (mGuidModel != Guid.Empty)
				{
					success = part.SetUserProperty("XGUID", mGuidModel.ToString());
				}
			}
			// The part is cached before colour, material, curvature and offsets are applied, so
			// later calls return it even if those steps fail.
			mPartR = part;
			setColour(part, generateOptions);
			setMaterial(part, generateOptions);
			// A curved axis is applied through a Part_Modify macro on the selected part, passing
			// the radius scaled by 1000, the plane choice and mCurveSteps segments.
			GeomArcCurve curve = mAxisCurve as GeomArcCurve;
			if (curve != null)
			{
				double radius = curve.Radius * 1000;
				Tekla.Structures.Model.UI.ModelObjectSelector selector = new Tekla.Structures.Model.UI.ModelObjectSelector();
				ArrayList selectedObjects = new ArrayList();
				selectedObjects.Add(part);
				selector.Select(selectedObjects);
				if (selector.GetSelectedObjects().GetSize() > 0)
				{
					// IsParallelTo is 0 when the arc normal is not parallel to the part's Y axis,
					// which picks the local Z option; otherwise the global one is used.
					string plnChoice = (curve.Arc.Plane.Normal.IsParallelTo(partPlane.YAxis) == 0 ? "Local Z Axis" : "Global Z Axis");
					var macroBuilder = new TeklaMacroBuilder.MacroBuilder()
											.Callback("acmacro.drawInteractive", "", "Part_Modify")
											.TabChange("Part_Modify", "Tab1", "ButtonSystem1_scroll")
											.ValueChange("Part_Modify", "od_rad", radius.ToString())
											.ValueChange("Part_Modify", "Choice_local", plnChoice)
											.ValueChange("Part_Modify", "input_5", mCurveSteps.ToString())
											.PushButton("buttonModifyOtherIssiues", "Part_Modify")
											.PushButton("okButton", "Part_Modify");
					macroBuilder.Run();
				}
			}
			// Offsets are applied with the global plane current.
			success = generateOptions.model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new Tekla.Structures.Model.TransformationPlane());
			if (!success)
				ggBasic.printMessage("Unable to set TPlane");
			if (mAxisOffset != null && ((mAxisOffset[0].IsValid && !mAxisOffset[0].IsZero) || (mAxisOffset[1].IsValid && !mAxisOffset[1].IsZero)))
			{
				part.Select();
				GeomVector3d v = mAxisOffset[0];
				if(v.IsValid)
				{
					// For columns the Z offset goes into Dx along the axis, while X and Y become
					// the position's depth and plane offsets. Both ends write the same position
					// fields, so the end offset's values replace the start's.
					if (part.Type == Tekla.Structures.Model.Beam.BeamTypeEnum.COLUMN)
					{
						part.StartPointOffset = new Tekla.Structures.Model.Offset() { Dx = 1000 * v.Z};
						part.Position.DepthOffset = 1000 * v.X;
						part.Position.PlaneOffset = 1000 * v.Y;
					}	
					else
						part.StartPointOffset = new Tekla.Structures.Model.Offset() {  Dx = 1000 * v.X, Dy = 1000 * v.Y, Dz = 1000 * v.Z };
				}
				v = mAxisOffset[1];
				if (v.IsValid)
				{
					if (part.Type == Tekla.Structures.Model.Beam.BeamTypeEnum.COLUMN)
					{
						part.EndPointOffset = new Tekla.Structures.Model.Offset () { Dx = 1000 * v.Z };
						part.Position.DepthOffset = 1000 * v.X;
						part.Position.PlaneOffset = 1000 * v.Y;
					}
					else
						part.EndPointOffset = new Tekla.Structures.Model.Offset() { Dx = 1000 * v.X, Dy = 1000 * v.Y, Dz = 1000 * v.Z };
				}
				success = part.Modify();
				if (!success)
					ggBasic.printMessage("Unable to apply offsets");
			}
			else
			{
				// Without offsets, any offsets left on a reused part are cleared.
				part.Select();
				part.StartPointOffset = new Tekla.Structures.Model.Offset();
				part.EndPointOffset = new Tekla.Structures.Model.Offset();
				part.Modify();
			}
			StructureModel.sCountModelEntities++;
			return part;
		}
		/// <summary>
		/// Builds the IFC beam, caches it in mElement1D and returns it. With no section id, the
		/// section is matched in the database by name and material (ignoring case), class, material
		/// link and reference line, and if none matches a new profile is filled from the database.
		/// An arc axis within tolerance gives an arc standard case, a straight one a line standard
		/// case with end offsets, and anything else a general curve beam.
		/// </summary>
		internal Ifc.IfcBeam ToIfcBeam(Ifc.IfcProduct building, Dictionary<string, Ifc.IfcMaterial> materials)
		{
			if (mElement1D != null)
				return mElement1D as Ifc.IfcBeam;
			Props.StructPropSec ps = null;
			if (mSectionID == 0)
			{
				foreach (Props.StructPropSec sec in building.Database.mSections)
				{
					if (string.Compare(sec.mName, mSectionName, true) == 0 && string.Compare(mMaterialName, sec.mMaterialName, true) == 0 && sec.mClass == mClass && sec.mMaterialLink == mMaterialLink && mReferenceLine == sec.mReferenceLine)
					{
						ps = sec;
						break;
					}
				}
				if (ps == null)
				{
                    ps = new TeklaProfile(mSectionName, mMaterialName, mClass, mMaterialLink, BeamType, TEKLAPart.CastUnitTypeEnum.CAST_IN_PLACE, mReferenceLine);
					ps.setSectionFromDB(building.Database, materials, new List<int>());
                }		
			}
			else
				ps = building.Database.mSections[mSectionID];
			if (ps == null)
				return null;
			GeomArc arc;
			Ifc.IfcBeam beam = null;
			Ifc.IfcProduct se = mParent != null ? mParent.mIfcProduct : building;
			Ifc.IfcCardinalPointReference refLine = mReferenceLine;
            GeomCurve gaCurve = mAxisCurve.DuplicateCurve();
			// Channel sections are built on the reversed axis.
			if (ps.mShape is Props.StructChannelProperties)
				gaCurve.Reverse();
			if (gaCurve.TryGetArc(out arc, building.Database.Tolerance))
			{
				beam = new Ifc.IfcBeamStandardCase(se, ps.mElement, arc, mOrientation, refLine, mCutPlanes, new List<int>());
			}
			else if (gaCurve.IsLinear(building.Database.Tolerance))
			{
				GeomVector3d startDelta = GeomVector3d.Zero, endDelta = GeomVector3d.Zero;
				// A reversed channel axis starts at the part's end, so it takes the end offset first.
				int first = ps.mShape is Props.StructChannelProperties ? 1 : 0;
				if (mAxisOffset != null)
				{
					if (mAxisOffset[first].IsValid)
						startDelta = mAxisOffset[first];
					if (mAxisOffset[1 - first].IsValid)
						endDelta = mAxisOffset[1 - first];
				}
				beam = new Ifc.IfcBeamStandardCase(se, ps.mElement, new GeomLine(gaCurve.PointAtStart + startDelta, gaCurve.PointAtEnd + endDelta), mOrientation, refLine, mCutPlanes, new List<int>());
			}
			else
				beam = new Ifc.IfcBeam(se, ps.mElement, gaCurve, mOrientation, refLine, mCutPlanes, building.Database.Tolerance, new List<int>());
			if (beam != null)
				processBasics(building, beam, materials);
			if (mGuidModel != Guid.Empty)
				beam.Guid = mGuidModel;
			beam.Name = mName;
			mElement1D = beam;
			processBasics(building, mElement1D, materials);
			return beam;
		}
		/// <summary>
		/// Maps the reference line to Tekla placement: bottom lines give FRONT depth, top lines
		/// BEHIND, and left or right set the plane. MID and unlisted values stay centred, and
		/// rotation is always TOP; for example, TOPRIGHT gives BEHIND and RIGHT.
		/// </summary>
		protected TS.Model.Position getPosition()
		{
			TS.Model.Position pos = new TS.Model.Position
			{
				Depth = TS.Model.Position.DepthEnum.MIDDLE,
				Plane = TS.Model.Position.PlaneEnum.MIDDLE
			};
			switch (mReferenceLine)
			{
				case Ifc.IfcCardinalPointReference.BOTLEFT:
					pos.Depth = TS.Model.Position.DepthEnum.FRONT;
					pos.Plane = TS.Model.Position.PlaneEnum.LEFT;
					break;
				case Ifc.IfcCardinalPointReference.BOTMID:
					pos.Depth = TS.Model.Position.DepthEnum.FRONT;
					break;
				case Ifc.IfcCardinalPointReference.BOTRIGHT:
					pos.Depth = TS.Model.Position.DepthEnum.FRONT;
					pos.Plane = TS.Model.Position.PlaneEnum.RIGHT;
					break;
				case Ifc.IfcCardinalPointReference.MIDLEFT:
					pos.Plane = TS.Model.Position.PlaneEnum.LEFT;
					break;
				case Ifc.IfcCardinalPointReference.MIDRIGHT:
					pos.Plane = TS.Model.Position.PlaneEnum.RIGHT;
					break;
				case Ifc.IfcCardinalPointReference.TOPLEFT:
					pos.Depth = TS.Model.Position.DepthEnum.BEHIND;
					pos.Plane = TS.Model.Position.PlaneEnum.LEFT;
					break;
				case Ifc.IfcCardinalPointReference.TOPMID:
					pos.Depth = TS.Model.Position.DepthEnum.BEHIND;
					break;
				case Ifc.IfcCardinalPointReference.TOPRIGHT:
					pos.Depth = TS.Model.Position.DepthEnum.BEHIND;
					pos.Plane = TS.Model.Position.PlaneEnum.RIGHT;
					break;
			}
			pos.Rotation = TS.Model.Position.RotationEnum.TOP;
			return pos;
		}
		public override string ToString()
		{
			// Printed with the invalid reference plane message in CreateModelPart.
			return "Beam Id= " + mName + " s= " + mAxisCurve.PointAtStart.ToString() + " e= " + mAxisCurve.PointAtEnd.ToString() + " sid= " + mSectionName + " mid= " + mClass;
		}
		protected override string GetKeyword()
		{
			return "myBeam";
		}
		#endregion
		#region Sub-classes
		/// <summary>
		/// Cast by integer value to Tekla's beam type and compared with it, so the order of these
		/// constants must match that enumeration.
		/// </summary>
		public enum TeklaType { BEAM, PANEL, STRIP_FOOTING, PAD_FOOTING, COLUMN};
		#endregion
	}
}
