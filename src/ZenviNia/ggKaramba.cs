/*
 * Converts a Karamba structural model, taken from a Grasshopper model object, into an IFC
 * database, and can pass that result on to create parts in a Tekla model. Both public entry points
 * read the license state first and throw unless it is valid. exportFromKaramba then calls
 * exportKaramba with non-compliant options and asks the resulting project to create Tekla parts
 * under a temporary work plane. ExportBuilder.BuildDatabase does the conversion in one fixed
 * sequence: units, materials, cross sections, nodes, point loads, supports, then elements with
 * their joints and element loads. Later steps look up dictionaries filled by earlier ones, and
 * load cases are shared by name across all load kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.Geometry;

using ZenviNia.Ifc;

using ZenviNia.Structure;

namespace ZenviNia
{
    /// <summary>
    /// Static entry points for the export. The only per-export state lives in the ExportBuilder
    /// created inside exportKaramba.
    /// </summary>
    public class ggKaramba
    {
        /// <summary>
        /// The getter returns a fixed KarambaVersion value and has no other logic.
        /// </summary>
        public static KarambaVersion Version { get { return KarambaVersion.v2_2; }}
        
        ///<Summary>Export Karamba model to IFC file</Summary>
        ///<Param name="karambaModel">Object referring to Karamba Model</Param>
        ///<Param name="options">Export Options for model (default contructor sets defaults)</Param>
        public static DatabaseIfc exportKaramba(object karambaModel, ExportOptions options) 
        {
            // message is passed by ref so ReadLicenseState can fill it. Whatever text it holds is
            // put into the exception in both failure branches.
            string message = "";
            LicenseManager.LicenseState state = LicenseManager.ReadLicenseState(ref message);
            switch (state)
            {
                // Only a Valid state runs the builder. The model is cast with `as`, so an argument
                // of another type reaches BuildDatabase as null.
                case LicenseManager.LicenseState.Valid:
                    return new ExportBuilder(options).BuildDatabase(karambaModel as Karamba.GHopper.Models.GH_Model);
                // A Failed state throws the license message on its own. Every other state falls
                // through to the default branch, which appends looked-up resource texts and the
                // contact text.
                case LicenseManager.LicenseState.Failed:
                    throw new Exception(message);
                default:
                    throw new Exception(message + ResourceStringLoader.Lookup(21876) + MessageText.Contact + ResourceStringLoader.Lookup(20569));
            }
        }

        ///<Summary>Create Tekla model objects from Karamba model</Summary>
        ///<Param name="karambaModel">Object referring to Karamba Model</Param>
        public static bool exportFromKaramba(object karambaModel, bool independent, string mappingFileName, ref string log)
        {
            // The license is checked here and checked again inside exportKaramba at the call
            // below, so both checks must pass before any Tekla object is touched.
            string message = "";
            LicenseManager.LicenseState state = LicenseManager.ReadLicenseState(ref message);
            switch (state)
            {
                case LicenseManager.LicenseState.Valid:
                    break;
                case LicenseManager.LicenseState.Failed:
                    throw new Exception(message);
                default:
                    throw new Exception(message + ResourceStringLoader.Lookup(23559) + MessageText.Contact + ResourceStringLoader.Lookup(23657));
            }
            // Compliant is false, so BuildDatabase writes each shell as one triangulated face set
            // rather than one face per triangle.
            DatabaseIfc m = exportKaramba(karambaModel, new ExportOptions() { Compliant = false });
            StructureAnalysisModel analysisModel = new StructureAnalysisModel();
            // Changes made through this handle are only persisted by CommitChanges after the plane
            // has been restored.
            Tekla.Structures.Model.Model model = new Tekla.Structures.Model.Model();
            // The current work plane is saved and replaced by a default plane while parts are
            // created. It is restored before commit, also when creating parts fails, so the user's
            // plane is unchanged.
            Tekla.Structures.Model.TransformationPlane tp = model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
            Tekla.Structures.Model.TransformationPlane tpLocal = new Tekla.Structures.Model.TransformationPlane();
            model.GetWorkPlaneHandler().SetCurrentTransformationPlane(tpLocal);
            try
            {
                // The length tolerance in model units is handed to GenerateOptions together with
                // the Tekla model.
                double length_tolerance = 0.0001;
                Structure.TEKLA.TEKLAPart.GenerateOptions options = new Structure.TEKLA.TEKLAPart.GenerateOptions(model, true, length_tolerance);
                // The mapping CSV is read only when a file name is given. Otherwise the options
                // keep whatever mapping GenerateOptions set up.
                if (!string.IsNullOrEmpty(mappingFileName))
                    options.mMapping = StructureAnalysisModel.readMappingCSV(mappingFileName, false);
                // The flag is set on the database before CreateObjects runs, so the part creation
                // below sees it.
                m.mGenericProfiles = true;
                // Parts of every kind are created from the IFC project while the default work
                // plane is current.
                m.Project.CreateObjects(PartKinds.All, options);
            }
            finally
            {
                // Runs whether or not CreateObjects threw. If it threw, the exception propagates
                // after the plane is restored, and CommitChanges is never reached.
                model.GetWorkPlaneHandler().SetCurrentTransformationPlane(tp);
            }
            model.CommitChanges();
            // The method returns true whenever it gets here. Every failure path leaves through an
            // exception instead.
            return true;
        }


        /// <summary>
        /// One builder is made per export. It holds the target database, the options, and a
        /// load-case cache that BuildDatabase fills while it walks the model.
        /// </summary>
        internal class ExportBuilder
        {
            ZenviNia.Ifc.DatabaseIfc mModel;
            ZenviNia.Structure.ExportOptions mOptions;
            /// <summary>
            /// Keyed by the Karamba load case name, so within one builder each name maps to exactly
            /// one IfcStructuralLoadCase.
            /// </summary>
            private Dictionary<string, IfcStructuralLoadCase> mLCDictionary = new Dictionary<string, IfcStructuralLoadCase>();

            /// <summary>
            /// The IFC4 option selects the schema release, and IFC2x3 is used otherwise. The
            /// release later decides how trapezoid sections are written.
            /// </summary>
            internal ExportBuilder(ExportOptions options)
            {
                ReleaseVersion v = options.IFC4 ? ReleaseVersion.IFC4 : ReleaseVersion.IFC2x3;
                mModel = new DatabaseIfc(true, v);
                mOptions = options;
            }

            /// <summary>
            /// Returns the cached load case for the load's name, or creates one in the analysis
            /// model and caches it. Example: two point loads in "LC0" share one case, and a gravity
            /// load in "LC1" adds a second.
            /// </summary>
            private IfcStructuralLoadCase FindLoadCase(IfcStructuralAnalysisModel analysisModel, Karamba.Loads.Load load)
            {
                string lc = load.LcName;
                if (mLCDictionary.TryGetValue(lc, out IfcStructuralLoadCase lc1))
                return lc1;
                // analysisModel is only used here, the first time a name is seen; later calls with
                // the same name ignore it.
                lc1 = new IfcStructuralLoadCase(analysisModel, lc);
                mLCDictionary[lc] = lc1;
                return lc1;
            }



            internal ZenviNia.Ifc.DatabaseIfc BuildDatabase(Karamba.GHopper.Models.GH_Model model)
            {
                DatabaseIfc m = mModel;
                // threshold decides whether an eccentricity vector counts as zero. m.Tolerance is
                // used for point merging and dimension comparisons. min_tol drops near-zero loads
                // and matches load positions.
                double threshold = 1e-12;
                m.Tolerance = 0.0005;
                double tol = m.Tolerance;
                // Reads the active Rhino document, so an open document is needed. The angle
                // tolerance is only used to test support plane axes.
                double angle_tol = Rhino.RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
                double min_tol = 1e-6;
                IfcBuilding b = new IfcBuilding(m, "Karamba Building");
                // Reads the unit system from the Karamba INI file using the key "unit_system". If
                // that value is empty, it falls back to the key "unit system".
                string system = string.IsNullOrEmpty(Karamba.Utilities.INIReader.Instance().asString("unit_system", "")) ? Karamba.Utilities.INIReader.Instance().asString("unit system", "") : Karamba.Utilities.INIReader.Instance().asString("unit_system", "");
                bool imperial = false;
                IfcProject p = null;
                // The comparison with "imperial" ignores case. An empty value or any other text
                // leaves the export metric.
                if (!string.IsNullOrEmpty(system))
                    imperial = string.Compare(system, "imperial", true) == 0;
                // The imperial branch builds an explicit unit assignment from foot, radian and
                // pound mass, plus kip-based force units. The metric branch just creates the
                // project with metre as the length unit.
                if (imperial)
                {
                    List<IfcUnit> units = new List<IfcUnit>();
                    imperial = true;
                    // The foot is defined against the SI metre through Units.FeetToMetre. The
                    // square foot and cubic foot below use the square and cube of that same
                    // factor.
                    IfcConversionBasedUnit length = new IfcConversionBasedUnit(IfcUnitEnum.LENGTHUNIT, "foot", new IfcMeasureWithUnit(new IfcLengthMeasure(Units.FeetToMetre), m.Factory.SILength));
                    units.Add(length);
                    units.Add(new IfcSIUnit(m, IfcUnitEnum.PLANEANGLEUNIT, IfcSIPrefix.NONE, IfcSIUnitName.RADIAN));
                    IfcConversionBasedUnit area= new IfcConversionBasedUnit(IfcUnitEnum.AREAUNIT, "square foot", new IfcMeasureWithUnit(new IfcAreaMeasure(Units.FeetToMetre * Units.FeetToMetre), m.Factory.SIArea));
                    units.Add(area);
                    IfcConversionBasedUnit volume= new IfcConversionBasedUnit(IfcUnitEnum.VOLUMEUNIT, "cubic foot", new IfcMeasureWithUnit(new IfcVolumeMeasure(Units.FeetToMetre * Units.FeetToMetre * Units.FeetToMetre), m.Factory.SIVolume));
                    units.Add(volume);
                    // The pound-mass conversion is stated against a kilogram SI unit using the
                    // literal factor. Mass density is then derived as this mass unit over the
                    // cubic foot.
                    IfcConversionBasedUnit mass = new IfcConversionBasedUnit(IfcUnitEnum.MASSUNIT, "pound mass", new IfcMeasureWithUnit(new IfcMassMeasure(515.378818), new IfcSIUnit(m, IfcUnitEnum.MASSUNIT, IfcSIPrefix.KILO, IfcSIUnitName.GRAM)));
                    units.Add(mass);
                    units.Add(new IfcDerivedUnit(new IfcDerivedUnitElement(mass, 1), new IfcDerivedUnitElement(volume, -1), IfcDerivedUnitEnum.MASSDENSITYUNIT));
                    IfcSIUnit force = new IfcSIUnit(m, IfcUnitEnum.FORCEUNIT, IfcSIPrefix.NONE, IfcSIUnitName.NEWTON);
                    // The kip is expressed in newtons as the reciprocal of the kip force unit
                    // factor.
                    IfcMeasureWithUnit forceFactorMeasure = new IfcMeasureWithUnit(new IfcForceMeasure(1 / Units.getForceUnitFactor(Units.Force.kip)), force);
                    IfcConversionBasedUnit kip = new IfcConversionBasedUnit(IfcUnitEnum.FORCEUNIT, "kip", forceFactorMeasure);
                    units.Add(kip);
                    // The inch unit is only used to build the modulus unit (kip per square inch).
                    // It is not added to the units list on its own.
                    IfcConversionBasedUnit inch = new IfcConversionBasedUnit(IfcUnitEnum.LENGTHUNIT, "inch", new IfcMeasureWithUnit(new IfcLengthMeasure(0.0254), m.Factory.SILength));
                    units.Add(new IfcDerivedUnit(new IfcDerivedUnitElement(kip, 1), new IfcDerivedUnitElement(inch, -2), IfcDerivedUnitEnum.MODULUSOFELASTICITYUNIT));
                    // One kip element is shared by the three derived units. Combined with foot
                    // exponents 1, -1 and -2, it gives torque, linear force and planar force.
                    IfcDerivedUnitElement element = new IfcDerivedUnitElement(kip, 1);
                    units.Add(new IfcDerivedUnit(element, new IfcDerivedUnitElement(length, 1), IfcDerivedUnitEnum.TORQUEUNIT));
                    units.Add(new IfcDerivedUnit(element, new IfcDerivedUnitElement(length, -1), IfcDerivedUnitEnum.LINEARFORCEUNIT));
                    units.Add(new IfcDerivedUnit(element, new IfcDerivedUnitElement(length, -2), IfcDerivedUnitEnum.PLANARFORCEUNIT));
                    // The temperature unit "Ratio" is defined against kelvin with factor 1/1.8.
                    // The thermal expansion coefficient unit is its inverse.
                    IfcSIUnit kelvin = new IfcSIUnit(m, IfcUnitEnum.THERMODYNAMICTEMPERATUREUNIT, IfcSIPrefix.NONE, IfcSIUnitName.KELVIN);
                    IfcConversionBasedUnit ratio = new IfcConversionBasedUnit(IfcUnitEnum.THERMODYNAMICTEMPERATUREUNIT, "Ratio", new IfcMeasureWithUnit(new IfcThermodynamicTemperatureMeasure(1 / 1.8), kelvin));
                    units.Add(ratio);
                    units.Add(new IfcDerivedUnit(new IfcDerivedUnitElement(ratio, -1), IfcDerivedUnitEnum.THERMALEXPANSIONCOEFFICIENTUNIT));
                    p = new IfcProject(b, "Karamba Project") { UnitsInContext = new IfcUnitAssignment(units) };
                }
                else
                p = new IfcProject(b, "Karamba Project", IfcUnitAssignment.Length.Metre);

                // The structural analysis model hangs off the building; every load case, point
                // connection and member below is created in it.
                IfcStructuralAnalysisModel analysisModel = b.CreateOrFindStructAnalysisModel();

                // The Karamba model is read through the reflected property "Model" of the
                // Grasshopper wrapper and cast with `as`.
                Karamba.Models.Model km = (model.GetType().GetProperty("Model").GetValue(model)) as Karamba.Models.Model;

                Dictionary<Guid, IfcMaterial> materialDictionary = new Dictionary<Guid, IfcMaterial>();
                // Each gravity load sets the self-weight vector of its named load case. If several
                // gravities share a case, the last one processed wins.
                foreach(Karamba.Loads.GravityLoad load in  km.gravities.Values)
                    FindLoadCase(analysisModel, load).SelfWeightVector = new Vector3d(load.force.X, load.force.Y, load.force.Z);
                
                // One IfcMaterial is made per Karamba material and keyed by its guid. Shells and
                // bar elements later look it up by the material guid of their cross section.
                foreach (Karamba.Materials.FemMaterial fem in km.materials)
                {
                    IfcMaterial mat = new IfcMaterial(m, fem.name);
                    // Poisson's ratio is fixed at 0.3 and is not read from the material. E, G3 and
                    // alphaT are read at index 0.
                    double poisson = 0.3;
                    double E = fem.E(0);
                    double g = fem.G3(0);
                    double d = fem.gamma();
                    double t = fem.alphaT(0);
                    double ruptureStress = 0;
                    // Imperial scales E and G by a constant, divides the expansion coefficient by
                    // 1.8, and scales density by another constant. Metric multiplies E and G by
                    // 1000 and applies its own density factor.
                    if(imperial)
                    {
                        E *= 0.00694444;
                        g *= 0.00694444;
                        t /= 1.8;
                        d *= 31.080997078386275;
                        ruptureStress *= 0.00694444;
                    }
                    else
                    {
                        E *= 1000;
                        g *= 1000;
                        d *= 101.97838058331635;
                        ruptureStress *= 1000;
                    }
                    if (Math.Abs(ruptureStress) > tol )
                        mat.SetSteel(0, E, g, poisson, t, d, ruptureStress, 0, 0, 0, 0, 0, new List<int>());
                    else
                        mat.SetMechanical(0, E, g, poisson, t, d, new List<int>());
                    // A second material with the same guid overwrites the first entry.
                    materialDictionary[fem.guid] = mat;
                }

                // All three dictionaries are keyed by cross-section guid. Profiles serve beams and
                // columns, property sets serve spring elements, and shells only record their name.
                Dictionary<Guid, IfcProfileDef> profileDictionary = new Dictionary<Guid,IfcProfileDef>();
                Dictionary<Guid, IfcPropertySet> springDictionary = new Dictionary<Guid,IfcPropertySet>();
                Dictionary<Guid, string> shellDictionary = new Dictionary<Guid,string>();
                foreach (Karamba.CrossSections.CroSec cs in km.crosecs)
                {
                    IfcProfileDef prof = null;
                    string csName = cs.name;
                    // Inside the I-section test, box and trapezoid casts are tried first. Only
                    // when both are null is an I-shape profile built.
                    if(cs is Karamba.CrossSections.CroSec_I)
                    {
                        Karamba.CrossSections.CroSec_Box csBox = cs as Karamba.CrossSections.CroSec_Box;
                        if(csBox == null)
                        {
                            Karamba.CrossSections.CroSec_Trapezoid csTrapezoid = cs as Karamba.CrossSections.CroSec_Trapezoid;
                            if (csTrapezoid == null)
                            {
                                // Arguments are flange width, height, web thickness and flange
                                // thickness, with the fillet radius set afterwards. An unnamed
                                // section gets a generated name; for example, height 300, width
                                // 150, web 7 and flange 10.7 give "H300x150x7x10.7".
                                prof = new IfcIShapeProfileDef(m, string.IsNullOrEmpty(csName) ? "H" + (cs as Karamba.CrossSections.CroSec_I)._height.ToString() + "x" + (cs as Karamba.CrossSections.CroSec_I).uf_width.ToString() + "x" + (cs as Karamba.CrossSections.CroSec_I).w_thick.ToString() + "x" + (cs as Karamba.CrossSections.CroSec_I).uf_thick.ToString() : csName, (cs as Karamba.CrossSections.CroSec_I).uf_width, (cs as Karamba.CrossSections.CroSec_I)._height, (cs as Karamba.CrossSections.CroSec_I).w_thick, (cs as Karamba.CrossSections.CroSec_I).uf_thick) { FilletRadius = (cs as Karamba.CrossSections.CroSec_I).fillet_r };
                            }
                            else
                            {
                                // If the flange widths match within tolerance, the trapezoid is
                                // written as a solid rectangle. For IFC2x3 or earlier, unequal
                                // widths give a name-only IfcProfileDef; IFC4 gets a trapezium
                                // with lower width, upper width, height and offset 0.
                                if( Math.Abs(csTrapezoid.lf_width - csTrapezoid.uf_width)< tol)
                                    prof = new IfcRectangleProfileDef(m, string.IsNullOrEmpty(csName) ? csTrapezoid._height.ToString() + "x" + csTrapezoid.uf_width.ToString() : csName, csTrapezoid.lf_width, csTrapezoid._height);
                                else if(m.Release <= ReleaseVersion.IFC2x3)
                                    prof = new IfcProfileDef(m, string.IsNullOrEmpty(csName) ? "T" + csTrapezoid._height.ToString() + "x" + csTrapezoid.uf_width.ToString() + "x" + csTrapezoid.lf_width.ToString() : csName); 
                                else
                                    prof = new IfcTrapeziumProfileDef(m, string.IsNullOrEmpty(csName) ? "t" + csTrapezoid._height.ToString() + "x" + csTrapezoid.uf_width.ToString() + "x" + csTrapezoid.lf_width.ToString() : csName, csTrapezoid.lf_width, csTrapezoid.uf_width, csTrapezoid._height, 0);
                            }
                        }
                        else
                            prof = new IfcRectangleHollowProfileDef(m, string.IsNullOrEmpty(csName) ? "Box" + csBox._height.ToString() + "x" + csBox.uf_width.ToString() + "x" + csBox.uf_thick.ToString() : csName, csBox.uf_width, csBox._height, csBox.uf_thick);

                    }
                    else if(cs is Karamba.CrossSections.CroSec_Circle)
                    {
                        // Circle height is taken as the diameter and halved to a radius. Wall
                        // thickness above the database tolerance gives a hollow pipe, otherwise a
                        // solid circle; for example, 0.2 and 0.01 give "Pipe0.2x0.01" with radius
                        // 0.1.
                        Karamba.CrossSections.CroSec_Circle csCircle = cs as Karamba.CrossSections.CroSec_Circle;
                        double w = csCircle.getHeight();
                        double th = csCircle.getThickness();
                        if(th > m.Tolerance)
                            prof = new IfcCircleHollowProfileDef(m, string.IsNullOrEmpty(csName) ? "Pipe" + w.ToString() + "x" + th.ToString() : csName, w / 2, th);
                        else
                            prof = new IfcCircleProfileDef(m, string.IsNullOrEmpty(csName) ? "Circle" + w.ToString() : csName, w / 2);
                    }
                    else if(cs is Karamba.CrossSections.CroSec_Shell)
                        shellDictionary[cs.guid] = cs.name;
                    else if(cs is Karamba.CrossSections.CroSec_Spring)
                    {
                        // A spring section produces a property set instead of a profile, so prof
                        // stays null. The set always holds "Name" plus any non-null stiffness
                        // among six values, in the order translational X, Y, Z then rotational X,
                        // Y, Z.
                        List<ZenviNia.Ifc.IfcProperty> props = new List<ZenviNia.Ifc.IfcProperty>();
                        props.Add(new ZenviNia.Ifc.IfcPropertySingleValue(m, "Name", new ZenviNia.Ifc.IfcLabel(cs.name)));
                        Karamba.CrossSections.CroSec_Spring csSpring = cs as Karamba.CrossSections.CroSec_Spring;
                        // When the spring has no values array, the set contains only the Name
                        // property.
                        if (csSpring.props!=null)
                        {
                            double?[] vals = csSpring.props;
                            if (vals[0] != null)
                                props.Add(new ZenviNia.Ifc.IfcPropertySingleValue(m, "LinearStiffnessX", new ZenviNia.Ifc.IfcLinearStiffnessMeasure((double)vals[0])));
                            if (vals[1] != null)
                                props.Add(new ZenviNia.Ifc.IfcPropertySingleValue(m, "LinearStiffnessY", new ZenviNia.Ifc.IfcLinearStiffnessMeasure((double)vals[1])));
                            if (vals[2] != null)
                                props.Add(new ZenviNia.Ifc.IfcPropertySingleValue(m, "LinearStiffnessZ", new ZenviNia.Ifc.IfcLinearStiffnessMeasure((double)vals[2])));
                            if (vals[3] != null)
                                props.Add(new ZenviNia.Ifc.IfcPropertySingleValue(m, "RotationalStiffnessX", new ZenviNia.Ifc.IfcRotationalStiffnessMeasure((double)vals[3])));
                            if (vals[4] != null)
                                props.Add(new ZenviNia.Ifc.IfcPropertySingleValue(m, "RotationalStiffnessY", new ZenviNia.Ifc.IfcRotationalStiffnessMeasure((double)vals[4])));
                            if (vals[5] != null)
                                props.Add(new ZenviNia.Ifc.IfcPropertySingleValue(m, "RotationalStiffnessZ", new ZenviNia.Ifc.IfcRotationalStiffnessMeasure((double)vals[5])));
                        }
                        // Spring elements look this set up later by the guid of their cross
                        // section.
                        springDictionary[csSpring.guid] = new IfcPropertySet("PSpring", props);
                    }
                    // Only I, box, trapezoid and circle sections reach this block. Shell and
                    // spring sections leave prof null and get no profile entry.
                    if (prof != null)
                    {
                        profileDictionary[cs.guid] = prof;
                        // Mechanical properties are copied from fixed slots of the props array: 1
                        // for area, 2 and 3 for shear areas, 4 and 9 for the inertias, and 13 for
                        // the torsional constant.
                        if (cs.props != null)
                        {
                            Pset_ProfileMechanical pm = new Pset_ProfileMechanical(prof);
                            pm.CrossSectionArea = cs.props[1].Value;
                            pm.ShearAreaY = cs.props[2].Value;
                            pm.ShearAreaZ = cs.props[3].Value;
                            pm.MomentOfInertiaY = cs.props[4].Value;
                            pm.MomentOfInertiaZ = cs.props[9].Value;
                            pm.TorsionalConstantX = cs.props[13].Value;
                        }
                    }
                }

                // Both collections use 1-based node indices (Karamba index + 1). Connection
                // entries read as null until first used, and are then filled so every later step
                // reuses the same IFC point.
                Dictionary<int, Point3d> nodeDictionary = new Dictionary<int,Point3d>();
                StructureArray<IfcStructuralPointConnection> pointConnectionArray = new StructureArray<IfcStructuralPointConnection>(null, 1);
                foreach (Karamba.Nodes.Node node in km.nodes)
                {
                    // Null nodes are skipped, which leaves gaps in the dictionary that bar
                    // elements check for later.
                    if (node != null)
                        nodeDictionary[node.ind + 1] = new Point3d(node.pos.X, node.pos.Y, node.pos.Z);
                }

                foreach (Karamba.Loads.PointLoad pl in km.ploads)
                {
                    // Point loads shorter than min_tol are skipped entirely, so they never create
                    // a point connection.
                    if(pl.force.Length >= min_tol)
                    {
                        // Example: node_ind 4 becomes index 5, which is used for both
                        // nodeDictionary and pointConnectionArray.
                        int index = pl.node_ind + 1;
                        IfcStructuralPointConnection pc = pointConnectionArray[index];
                        // The first reference creates the connection through FindOrCreatePoint at
                        // the database tolerance and caches it. Supports, shells and bars touching
                        // the same node then share it.
                        if(pc == null)
                            pointConnectionArray[index] = pc = analysisModel.FindOrCreatePoint(nodeDictionary[index], null, tol, index);
                        // Each load becomes its own point action in its named load case. The force
                        // is multiplied by 1000 for metric and left unchanged for imperial.
                        if(pc != null)
                            new IfcStructuralPointAction(FindLoadCase(analysisModel, pl), pc, new IfcStructuralLoadSingleForce(m) { Force = new Vector3d(pl.force.X, pl.force.Y, pl.force.Z) * (imperial ? 1 : 1000) }, true);
                    }
                }

                // Each support reuses or creates the connection of its node, then attaches a
                // boundary condition and, when needed, a local coordinate system.
                foreach (Karamba.Supports.Support ss in km.supports)
                {
                    int index = ss.node_ind + 1;
                    IfcStructuralPointConnection pc = pointConnectionArray[index];
                    if (pc == null)
                        pointConnectionArray[index] = pc = analysisModel.FindOrCreatePoint(nodeDictionary[index], null, m.Tolerance, index);
                    if (pc != null)
                    {
                        // A true Condition entry becomes a fixed value. A free degree of freedom
                        // whose prescribed displacement exceeds the tolerance carries that number
                        // instead of false. Example: Condition[2] false with displacement 0.01
                        // gives tz 0.01, while 0.0001 leaves it false.
                        IfcTranslationalStiffnessSelect tx = new IfcTranslationalStiffnessSelect(ss.Condition[0]);
                        IfcTranslationalStiffnessSelect ty = new IfcTranslationalStiffnessSelect(ss.Condition[1]);
                        IfcTranslationalStiffnessSelect tz = new IfcTranslationalStiffnessSelect(ss.Condition[2]);
                        if (!ss.Condition[0] && Math.Abs(ss._displacement[0]) > tol)
                            tx = new IfcTranslationalStiffnessSelect(ss._displacement[0]);
                        if (!ss.Condition[1] && Math.Abs(ss._displacement[1]) > tol)
                            ty = new IfcTranslationalStiffnessSelect(ss._displacement[1]);
                        if (!ss.Condition[2] && Math.Abs(ss._displacement[2]) > tol)
                            tz = new IfcTranslationalStiffnessSelect(ss._displacement[2]);
                        // Rotations use slots 3 to 5 with the same rule as translations.
                        IfcRotationalStiffnessSelect rx = new IfcRotationalStiffnessSelect(ss.Condition[3]);
                        IfcRotationalStiffnessSelect ry = new IfcRotationalStiffnessSelect(ss.Condition[4]);
                        IfcRotationalStiffnessSelect rz = new IfcRotationalStiffnessSelect(ss.Condition[5]);
                        if (!ss.Condition[3] && Math.Abs(ss._displacement[3]) > tol)
                            rx = new IfcRotationalStiffnessSelect(ss._displacement[3]);
                        if (!ss.Condition[4] && Math.Abs(ss._displacement[4]) > tol)
                            ry = new IfcRotationalStiffnessSelect(ss._displacement[4]);
                        if (!ss.Condition[5] && Math.Abs(ss._displacement[5]) > tol)
                            rz = new IfcRotationalStiffnessSelect(ss._displacement[5]);
                        // The Karamba support plane is rebuilt as a Rhino plane from its origin
                        // and its X and Y axes.
                        Karamba.Geometry.Plane3 plane = ss.plane();
                        Rhino.Geometry.Plane plane2 = new Rhino.Geometry.Plane(new Rhino.Geometry.Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z), new Rhino.Geometry.Vector3d(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z), new Rhino.Geometry.Vector3d(plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z));
                        // Identical conditions are found rather than duplicated by the factory, so
                        // supports with the same fixity share one entity.
                        pc.AppliedCondition = m.Factory.FindOrCreateBoundaryNodeCondition(true, new Triple<IfcTranslationalStiffnessSelect>(tx, ty, tz), new Triple<IfcRotationalStiffnessSelect>(rx, ry, rz));
                        // A local coordinate system is written only for a valid plane with an axis
                        // that is not parallel to the global axis within the angle tolerance.
                        // IsParallelTo returns 0 for not parallel, so an antiparallel axis counts
                        // as aligned; a plane turned 90° about Z gets one.
                        if(plane2.IsValid && (plane2.XAxis.IsParallelTo(Rhino.Geometry.Vector3d.XAxis, angle_tol) == 0 || plane2.YAxis.IsParallelTo(Rhino.Geometry.Vector3d.YAxis, angle_tol) == 0))
                            pc.ConditionCoordinateSystem = new IfcAxis2Placement3D(m, plane2);
                    }
                }

                // The three caches are keyed by the pair (material guid, cross-section guid).
                // Elements sharing both reuse one material layer, column type or beam type.
                // msNames holds the layer names already used.
                Dictionary<Tuple<Guid,Guid>, IfcMaterialLayer> shellMaterials = new Dictionary<Tuple<Guid,Guid>,IfcMaterialLayer>();
                Dictionary<Tuple<Guid,Guid>, IfcColumnType> columnTypes = new Dictionary<Tuple<Guid,Guid>, IfcColumnType>();
                Dictionary<Tuple<Guid, Guid>, IfcBeamType> beamTypes = new Dictionary<Tuple<Guid, Guid>, IfcBeamType>();
                HashSet<string> msNames = new HashSet<string>();
                foreach (Karamba.Elements.ModelElement e in km.elems)
                {
                    // Inactive elements are skipped entirely.
                    if (!e.IsActive)
                        continue;
                    string csName = "";
                    Guid csGuid = Guid.Empty;
                    Guid matGuid = Guid.Empty;
                    // An element without a cross section keeps Guid.Empty for both parts of its
                    // key.
                    if (e.crosec != null)
                    {
                        csName = e.crosec.name;
                        if (e.crosec.material != null)
                        {
                            matGuid = e.crosec.material.guid;
                            string matName = e.crosec.material.name;
                        }
                        csGuid = e.crosec.guid;
                    }
                    Tuple<Guid, Guid> processMaterial = new Tuple<Guid, Guid>(matGuid, csGuid);
                    Karamba.Elements.ModelShell shell = e as Karamba.Elements.ModelShell;
                    if (shell != null)
                    {
                        IfcMaterialLayer ml = null;
                        // The shell thickness is the height of its cross section.
                        double thick = shell.crosec.getHeight();
                        if (!shellMaterials.TryGetValue(processMaterial, out ml))
                        {
                            // An empty section name gives material name + "_t" + thickness, for
                            // example "Steel_t0.01". A section name already taken gets the
                            // material name and "_" prefixed, so a second material using section
                            // "S1" gives "Concrete_S1".
                            string name = string.IsNullOrEmpty(csName) ? shell.crosec.material.name + "_t" + thick.ToString() : (msNames.Contains(csName) ? shell.crosec.material.name + "_": "") + csName;
                            msNames.Add(name);
                            ml = new IfcMaterialLayer(materialDictionary[matGuid], thick, name);
                            shellMaterials[processMaterial] = ml;
                        }
                        // The shell's triangle mesh comes from the FE model by the element's
                        // fe_id.
                        feb.ShellMesh smesh = km.febmodel.triMesh(e.fe_id);
                        IfcMaterial material = materialDictionary[matGuid];
                        // Compliant mode makes one surface member per triangle, built on shared
                        // point connections. Otherwise each shell becomes a single triangulated
                        // face set.
                        if (mOptions.Compliant)
                        {
                            int ne = smesh.numberOfElems();
                            for (int i = 0; i < ne; i++)
                            {
                                feb.TriMembrane3D te = smesh.elem(i);
                                feb.Node n0 = te.node(0);
                                feb.Node n1 = te.node(1);
                                feb.Node n2 = te.node(2);
                                // Triangle corners use the same 1-based numbering as
                                // pointConnectionArray, so shell vertices coincide with the
                                // connections used by supports and bars.
                                int inda = n0.ind() + 1, indb = n1.ind() + 1, indc = n2.ind() + 1;
                                IfcStructuralPointConnection pca = pointConnectionArray[inda];
                                if (pca == null)
                                {
                                    Point3d origin = new Point3d(n0.x(), n0.y(), n0.z());
                                    pointConnectionArray[inda] = pca = analysisModel.FindOrCreatePoint(origin, null, m.Tolerance, inda);
                                }
                                IfcStructuralPointConnection pcb = pointConnectionArray[indb];
                                if (pcb == null)
                                {
                                    Point3d pointb = new Point3d(n1.x(), n1.y(), n1.z());
                                    pointConnectionArray[indb] = pcb = analysisModel.FindOrCreatePoint(pointb, null, m.Tolerance, indb);
                                }
                                IfcStructuralPointConnection pcc = pointConnectionArray[indc];
                                if (pcc == null)
                                {
                                    Point3d pointa = new Point3d(n2.x(), n2.y(), n2.z());
                                    pointConnectionArray[indc] = pcc = analysisModel.FindOrCreatePoint(pointa, null, m.Tolerance, indc);
                                }
                                // A triangle is reported and skipped when two corners resolve to
                                // the same connection entity, for example when FindOrCreatePoint
                                // merged nearby points within tolerance.
                                if(pca.StepId == pcb.StepId || pcb.StepId == pcc.StepId || pcc.StepId == pca.StepId)
                                    ggBasic.printMessage("Neglecting tri element " + e.fe_id.ToString() + "_" + i.ToString());
                                else
                                {
                                    // The face loop uses the connections' own vertex points, so
                                    // the surface shares geometry with the analysis nodes.
                                    IfcFace ifcf = new IfcFace(new IfcFaceOuterBound(new IfcPolyLoop(new List<IfcCartesianPoint>() { pca.Vertex.VertexGeometry as IfcCartesianPoint, pcb.Vertex.VertexGeometry as IfcCartesianPoint, pcc.Vertex.VertexGeometry as IfcCartesianPoint }), true));
                                    new IfcStructuralSurfaceMember(analysisModel, analysisModel.SharedPlacement, ifcf, IfcStructuralSurfaceMemberTypeEnum.SHELL, ml, shell.ind);
                                }
                            }
                        }
                        else
                        {                            
                            // nodes collects points local to this shell. indices maps an FE node
                            // index to its 1-based position in nodes, and triFaces stores
                            // triangles as triples of those positions.
                            List<Point3d> nodes = new List<Point3d>();
                            Dictionary<int, int> indices = new Dictionary<int, int>();
                            List<Tuple<int, int, int>> triFaces = new List<Tuple<int, int, int>>();
                            int ne = smesh.numberOfElems();
                            for (int i = 0; i < ne; i++)
                            {
                                feb.TriMembrane3D te = smesh.elem(i);
                                feb.Node n0 = te.node(0);
                                feb.Node n1 = te.node(1);
                                feb.Node n2 = te.node(2);
                                int ind0 = n0.ind();
                                int ind1 = n1.ind();
                                int ind2 = n2.ind();
                                // In this mode, degeneracy is judged by FE node index rather than
                                // by merged connection.
                                if(ind0 == ind1 || ind1 == ind2 || ind2 == ind0)
                                   ggBasic.printMessage("Neglecting tri element " + e.fe_id.ToString() + "_" + i.ToString());
                                else
                                {
                                    int ind;
                                    ind = n0.ind();
                                    int index0;
                                    if (indices.ContainsKey(ind))
                                        index0 = indices[ind];
                                    else
                                    {
                                        nodes.Add(new Point3d(n0.x(), n0.y(), n0.z()));
                                        // The stored position is the count after Add, so positions
                                        // start at 1. Example: FE nodes 10, 11, 12 give (1,2,3),
                                        // and a following triangle 11, 12, 13 gives (2,3,4).
                                        indices.Add(ind, nodes.Count);
                                        index0 = nodes.Count;
                                    }
                                    ind = n1.ind();
                                    int index1;
                                    if (indices.ContainsKey(ind))
                                        index1 = indices[ind];
                                    else
                                    {
                                        nodes.Add(new Point3d(n1.x(), n1.y(), n1.z()));
                                        indices.Add(ind, nodes.Count);
                                        index1 = nodes.Count;
                                    }
                                    ind = n2.ind();
                                    int index2;
                                    if (indices.ContainsKey(ind))
                                        index2 = indices[ind];
                                    else
                                    {
                                        nodes.Add(new Point3d(n2.x(), n2.y(), n2.z()));
                                        indices.Add(ind, nodes.Count);
                                        index2 = nodes.Count;
                                    }
                                    triFaces.Add(new Tuple<int, int, int>(index0, index1, index2));
                                }
                            }
                            // The 1-based triples match the coordinate index convention of
                            // IfcTriangulatedFaceSet in IFC4.
                            IfcTriangulatedFaceSet tms = new IfcTriangulatedFaceSet(new IfcCartesianPointList3D(m, nodes), triFaces);
                            // This branch makes no point connections for shell vertices; the
                            // member carries only the face set.
                            new IfcStructuralSurfaceMember(analysisModel, tms, IfcStructuralSurfaceMemberTypeEnum.SHELL, ml, shell.ind);
                        }
                    }
                    else if (e.node_inds.Count == 2)
                    {
                        // Two-node elements are handled here as beams, trusses or springs, using
                        // the same 1-based node indices.
                        int nodeIndexA = e.node_inds[0] + 1, nodeIndexB = e.node_inds[1] + 1;
                        IfcStructuralPointConnection connectionA = pointConnectionArray[nodeIndexA];
                        IfcStructuralPointConnection connectionB = pointConnectionArray[nodeIndexB];
                        // A missing connection is created from nodeDictionary. If the node itself
                        // is absent, a message is printed and the whole element is skipped.
                        if(connectionA == null)
                        {
                            Point3d ip;
                            if(nodeDictionary.TryGetValue(nodeIndexA, out ip))
                                pointConnectionArray[nodeIndexA] = connectionA = analysisModel.FindOrCreatePoint(ip, null, m.Tolerance, nodeIndexA);
                            else
                            {
                                ggBasic.printMessage("Spring element E" + e.id + " Reference node #" + nodeIndexA);
                                continue;
                            }                            
                        }
                        if(connectionB == null)
                        {
                            Point3d ip;
                            if(nodeDictionary.TryGetValue(nodeIndexB, out ip))
                                pointConnectionArray[nodeIndexB] = connectionB = analysisModel.FindOrCreatePoint(ip, null, m.Tolerance, nodeIndexB);
                            else
                            {
                                ggBasic.printMessage("Spring element E" + e.id + " Reference node #" + nodeIndexB);                                
                                continue;
                            }                            
                        }
                        // Both ends start with default extremity attributes, which eccentricity
                        // and joint releases fill in below.
                        IfcStructuralCurveMember.ExtremityAttributes ex0 = new IfcStructuralCurveMember.ExtremityAttributes(), ex1 = new IfcStructuralCurveMember.ExtremityAttributes();
                        IfcStructuralCurveMember curveMember = null;
                        IfcStructuralCurveMemberTypeEnum memberType = IfcStructuralCurveMemberTypeEnum.RIGID_JOINED_MEMBER;
                        // Only the global eccentricity is exported, and only when the local one is
                        // tiny under threshold. It is set on both ends and also shifts the contour
                        // line.
                        Vector3d eccen = Vector3d.Zero;
                        Karamba.Geometry.Vector3 veccen = e.ecce_loc;
                        if(veccen.IsTiny(threshold))
                        {
                            veccen = e.ecce_glo;
                            if(!veccen.IsTiny(threshold))
                            {
                                veccen = e.ecce_glo;
                                eccen = new Vector3d(veccen.X, veccen.Y, veccen.Z);
                                ex0.Eccentricity = ex1.Eccentricity = new Tuple<double, double, double>(eccen.X, eccen.Y, eccen.Z);
                            }
                        }
                        Line contour = new Line(connectionA.Coordinates + eccen, connectionB.Coordinates + eccen);
                        // The reference vector runs from the contour start to Karamba's reference
                        // point on the element z-axis. It orients both the type occurrence and the
                        // structural member.
                        Karamba.Geometry.Point3 rpi = e.referencePointOnZAxis(km);
                        Vector3d reference = new Rhino.Geometry.Point3d(rpi.X, rpi.Y, rpi.Z) - contour.From;
                        if(e is Karamba.Elements.ModelBeam)
                        {
                            Karamba.Elements.ModelBeam modelBeam = e as Karamba.Elements.ModelBeam;
                            Karamba.Joints.Joint joint=modelBeam.joint;
                            if (joint != null)
                            {
                                // A joint stiffness below 1e-6 in magnitude is treated as a
                                // release.
                                double max_stiff = 1e-6;
                                // i = 0 describes the start end (ex0) and i = 1 the end end (ex1).
                                for(int i=0;i<2;i++)
                                {
                                    List<double?> c = joint.c_condition(i);
                                    double? x = c[0];
                                    double? y = c[1];
                                    double? z = c[2];
                                    double? x_r = c[3];
                                    double? y_r = c[4];
                                    double? z_r = c[5];
                                    // An end whose six values are all null keeps no boundary
                                    // condition.
                                    if (x != null || y != null || z != null || x_r != null || y_r != null || z_r != null)
                                    {
                                        // Null maps to fixed (true), near zero to released
                                        // (false), and anything else to its stiffness value.
                                        // Example: x null, y 0 and z 5000 give fixed, released and
                                        // 5000.
                                        IfcTranslationalStiffnessSelect tx = x == null ? new IfcTranslationalStiffnessSelect(true): (Math.Abs((double)x) < max_stiff ? new IfcTranslationalStiffnessSelect(false) : new IfcTranslationalStiffnessSelect((double)x));
                                        IfcTranslationalStiffnessSelect ty = y == null ? new IfcTranslationalStiffnessSelect(true) : (Math.Abs((double)y) < max_stiff ? new IfcTranslationalStiffnessSelect(false) : new IfcTranslationalStiffnessSelect((double)y));
                                        IfcTranslationalStiffnessSelect tz = z == null ? new IfcTranslationalStiffnessSelect(true) : (Math.Abs((double)z) < max_stiff ? new IfcTranslationalStiffnessSelect(false) : new IfcTranslationalStiffnessSelect((double)z));
                                        IfcRotationalStiffnessSelect rx = x_r == null ? new IfcRotationalStiffnessSelect(true) : (Math.Abs((double)x_r) < max_stiff ? new IfcRotationalStiffnessSelect(false) : new IfcRotationalStiffnessSelect((double)x_r));
                                        IfcRotationalStiffnessSelect ry = y_r == null ? new IfcRotationalStiffnessSelect(true) : (Math.Abs((double)y_r) < max_stiff ? new IfcRotationalStiffnessSelect(false) : new IfcRotationalStiffnessSelect((double)y_r));
                                        IfcRotationalStiffnessSelect rz = z_r == null ? new IfcRotationalStiffnessSelect(true) : (Math.Abs((double)z_r) < max_stiff ? new IfcRotationalStiffnessSelect(false) : new IfcRotationalStiffnessSelect((double)z_r));
                                        IfcBoundaryNodeCondition boundaryCondition = m.Factory.FindOrCreateBoundaryNodeCondition(false, new Triple<IfcTranslationalStiffnessSelect>(tx, ty, tz), new Triple<IfcRotationalStiffnessSelect>(rx, ry, rz));
                                        if(i == 0)
                                            ex0.BoundaryCondition = boundaryCondition;
                                        else
                                            ex1.BoundaryCondition = boundaryCondition;
                                    }
                                }
                            }
                        }
                        else if(e is Karamba.Elements.ModelTruss)
                        {
                            // Trusses are pin-joined, and both ends share one boundary condition
                            // found through the factory.
                            memberType = IfcStructuralCurveMemberTypeEnum.PIN_JOINED_MEMBER;
                            ex0.BoundaryCondition = ex1.BoundaryCondition = m.Factory.FindOrCreateBoundaryNodeCondition(false, true, false, false, false, false, false);
                        }
                        else if(e is Karamba.Elements.ModelSpring)
                        {
                            // Springs become user-defined members with object type "Spring" and
                            // their section's property set. They get no beam or column type, and
                            // the continue skips their element loads.
                            memberType = IfcStructuralCurveMemberTypeEnum.USERDEFINED;
                            curveMember = new IfcStructuralCurveMember(analysisModel, connectionA, connectionB, new IfcDirection(m, reference), e.ind) { PredefinedType = memberType, ObjectType = "Spring" };
                            IfcPropertySet ps = springDictionary[csGuid];
                            if (ps != null)
                                ps.RelateObjectDefinition(curveMember);
                            continue;
                        }
                        IfcMaterialProfile mp = null;
                        // Applies only with GenerateVerticalColumns. The axis is tested against Z
                        // with a 1° tolerance, and any nonzero result counts, so both upward and
                        // downward members become columns.
                        if (mOptions.GenerateVerticalColumns && Vector3d.ZAxis.IsParallelTo(contour.To - contour.From, Math.PI / 180) != 0)
                        {
                            IfcColumnType columnType = null;
                            // Only the first element with a given key creates the material profile
                            // and type and declares the type on the project. Later ones reuse that
                            // type's first material profile.
                            if (!columnTypes.TryGetValue(processMaterial, out columnType))
                            {
                                mp = new IfcMaterialProfile(csName, materialDictionary[matGuid], profileDictionary[csGuid]);
                                columnType = columnTypes[processMaterial] = new IfcColumnType(csName, mp, IfcColumnTypeEnum.COLUMN);
                                p.AddDeclared(columnType);
                            }
                            else
                                mp = columnType.getMaterialProfileSet().MaterialProfiles[0];
                            // The column occurrence uses the contour and reference vector, and the
                            // analysis member is linked to it by AddMember.
                            IfcColumnStandardCase c = new IfcColumnStandardCase(b, columnType, contour, reference);
                            curveMember = new IfcStructuralCurveMember(analysisModel, connectionA, ex0, connectionB, ex1, mp, reference, e.ind) { PredefinedType = memberType };
                            c.AddMember(curveMember);
                        }
                        else
                        {
                            // Beams follow the same create-once, reuse-later pattern with
                            // IfcBeamType.
                            IfcBeamType beamType = null;
                            if (!beamTypes.TryGetValue(processMaterial, out beamType))
                            {
                                mp = new IfcMaterialProfile(csName, materialDictionary[matGuid], profileDictionary[csGuid]);
                                beamType = beamTypes[processMaterial] = new IfcBeamType(csName, mp, IfcBeamTypeEnum.BEAM);
                                p.AddDeclared(beamType);
                            }
                            else
                                mp = beamType.getMaterialProfileSet().MaterialProfiles[0];
                            IfcBeamStandardCase b1 = new IfcBeamStandardCase(b, beamType, contour, reference);
                            curveMember = new IfcStructuralCurveMember(analysisModel, connectionA, ex0, connectionB, ex1, mp, reference, e.ind) { PredefinedType = memberType };
                            b1.AddMember(curveMember);
                        }                            
                        // Each element load is matched to its load case by name and becomes a
                        // curve action on this member.
                        foreach (Karamba.Loads.ElementLoad eload in e.Elem_loads.ToList())
                        {
                            IfcStructuralLoadCase loadCase = FindLoadCase(analysisModel, eload);
                            if (loadCase != null)
                            {
                                if(eload is Karamba.Loads.Beam.DistributedLoad)
                                {
                                    Karamba.Loads.Beam.DistributedForce dl = eload as Karamba.Loads.Beam.DistributedForce;
                                    if(dl != null)
                                    {
                                        List<double> rposs = new List<double>();
                                        List<double> rvals = new List<double>();
                                        for(int i = 0; i < dl.Positions.Count; i++)
                                        {
                                            double pos = dl.Positions[i];
                                            double val = dl.Values[i];
                                            // A zero value at position 1 is dropped when the last
                                            // kept position is already 1, which removes a
                                            // duplicated end point. Example: positions [0,1,1]
                                            // with values [2,2,0] give rposs [0,1].
                                            if (Math.Abs(val) < min_tol && Math.Abs(pos - 1) < min_tol && rposs.Count > 0 && Math.Abs(rposs.Last() - 1) < min_tol)
                                                continue;
                                            rposs.Add(pos);
                                            rvals.Add(val);
                                        }
                                        // Only a two-point load from 0 to 1 with equal values is
                                        // written, as a constant linear force. Example: values
                                        // [3,3] in metric give direction × 3000.
                                        if(rposs.Count == 2) //Assumes uniform ramp must start at 0 and end at 1
                                        {
                                            double l1 = dl.Positions[0];
                                            double l2 = dl.Positions[1];
                                            if (Math.Abs(l1) < min_tol && Math.Abs(l2 - 1) < min_tol && rvals.Count==2)
                                            {
                                                double v1 = dl.Values[0];
                                                double v2 = dl.Values[1];
                                                if(Math.Abs(v1 - v2) < min_tol)
                                                {
                                                    Karamba.Geometry.Vector3 vec = dl.Direction;
                                                    IfcStructuralLoadLinearForce ldf = new IfcStructuralLoadLinearForce(m) { LinearForce = new Rhino.Geometry.Vector3d(vec.X, vec.Y, vec.Z) * (imperial ? 1 : 1000)* v1};
                                                    // The two flags say whether the load is global or
                                                    // projected, taken from the Karamba load
                                                    // orientation.
                                                    new IfcStructuralCurveAction(loadCase, curveMember, ldf, dl.LoadOrientation == Karamba.Loads.LoadOrientation.global, dl.LoadOrientation == Karamba.Loads.LoadOrientation.proj, IfcStructuralCurveActivityTypeEnum.CONST);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if(eload is Karamba.Loads.Beam.UniformlyDistLoad_OLD)
                                {
                                    // An older uniform load is written as a constant linear force
                                    // when its vector length is at least min_tol, scaled by 1000
                                    // for metric.
                                    Karamba.Loads.Beam.UniformlyDistLoad_OLD dl = eload as Karamba.Loads.Beam.UniformlyDistLoad_OLD;
                                    if(dl != null)
                                    {
                                        Karamba.Geometry.Vector3 load = dl.Load;
                                        if (load.Length >= min_tol)
                                        {
                                            IfcStructuralLoadLinearForce ldf = new IfcStructuralLoadLinearForce(m) { LinearForce = new Vector3d(dl.Load.X, dl.Load.Y, dl.Load.Z) * (imperial ? 1 : 1000) };//kNpm
                                            new IfcStructuralCurveAction(loadCase, curveMember, ldf, dl.LoadOrientation == Karamba.Loads.LoadOrientation.global, dl.LoadOrientation == Karamba.Loads.LoadOrientation.proj, IfcStructuralCurveActivityTypeEnum.CONST);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Returns the database created in the constructor, now filled with the project,
                // building and analysis model.
                return m;
            }
        }

    }
}
