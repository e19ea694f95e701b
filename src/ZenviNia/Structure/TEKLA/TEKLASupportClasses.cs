/*
 * Support objects that are turned into Tekla model objects during generation: welds and their
 * settings, connections, control points and control lines. Each create or apply method takes
 * GenerateOptions and resolves parts through GetModelPart. It multiplies lengths by 1000 before
 * handing them to Tekla, then inserts or modifies the model object. Control geometry is matched by
 * uuid against options.controlObjects, so an object found there is updated in place rather than
 * inserted again. Weld properties also create an IfcFastenerType on first use and keep it for
 * later IFC exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using TSG = Tekla.Structures.Geometry3d;
using TSD = Tekla.Structures.Drawing;
using TSM = Tekla.Structures.Model;
using TSMT = Tekla.Structures.Model.Templates;
using TSMU = Tekla.Structures.Model.UI;
using TSP = Tekla.Structures.Plugins;
using System.Collections;
using System.ServiceModel;

using Rhino.Geometry;

using ZenviNia.Ifc;

namespace ZenviNia.Structure.TEKLA
{
    /// <summary>
    /// A weld between two parts. The constructor registers the weld in the primary part's mWelds list,
    /// and Detach takes it out again, so both must be called in pairs.
    /// </summary>
    public class TEKLAWeld
    {
        /// <summary>
        /// Only this part's mWelds list holds the weld; SecondaryPart is not registered anywhere
        /// here.
        /// </summary>
        internal TEKLAPart PrimaryPart;
        internal TEKLAPart SecondaryPart;
        private TEKLAWeldProperties prop;
        public TEKLAWeld() { }
        /// <summary>
        /// The primary part must be non-null because it is dereferenced at once; prop may be null
        /// and is then skipped by CreateWeld and AddIfcClassification.
        /// </summary>
        public TEKLAWeld(TEKLAPart primary, TEKLAPart secondary, TEKLAWeldProperties prop)
        {
            this.PrimaryPart = primary;
            this.PrimaryPart.mWelds.Add(this);
            this.SecondaryPart = secondary;
            this.prop = prop;
        }
        internal void Detach()
        {
            // List.Remove returns false without throwing when the weld is absent, so a second
            // Detach does nothing.
            PrimaryPart.mWelds.Remove(this);
        }
        /// <summary>
        /// Settings are applied before the parts are assigned. A failed insert only prints a
        /// message and returns; a successful one is followed by Modify.
        /// </summary>
        internal void CreateWeld(TEKLAPart.GenerateOptions options)
        {
            TSM.Weld weld = new TSM.Weld();
            if (prop != null)
            {
                prop.ApplyWeldSettings(weld);
            }
            // Both parts are resolved with the same options, so they come from the same model.
            weld.MainObject = PrimaryPart.GetModelPart(options);
            weld.SecondaryObject = SecondaryPart.GetModelPart(options);
            if(!weld.Insert())
            {
                ggBasic.printMessage("Failed to insert Weld");
                return;
            }
            weld.Modify();
        }


        /// <summary>
        /// The product argument is not used, and the result is always true.
        /// </summary>
        internal virtual bool AddIfcClassification(IfcProduct product, IfcElement el)
        {
            // A weld without properties, which CreateWeld allows, has no fastener type.
            if (prop != null)
                prop.AddIfcFastenerType(el.Database);
            return true;
        }

        /// <summary>
        /// One side of the weld symbol; ApplyWeldSettings uses one instance for the above side and
        /// one for the below side.
        /// </summary>
        public class TEKLAWeldLineProperties
        {
            /// <summary>
            /// These enums are cast to Tekla's enums by integer value, so member order decides the
            /// mapping, e.g. FINISHED_WELD, the fifth member (value 4), becomes WeldFinishEnum
            /// value 4.
            /// </summary>
            public enum WeldContour
            {
                NONE,
                FLUSH,
                CONVEX,
                CONCAVE
            }
            public enum WeldFinish
            {
                NONE,
                GRIND,
                MACHINE,
                CHIP,
                FINISHED_WELD,
                SMOOTH_TRANSITION
            }
            /// <summary>
            /// Order matters as above: FILLET sits at value 10 and is passed to Tekla as
            /// WeldTypeEnum value 10.
            /// </summary>
            public enum WeldType
            {
                NONE,
                EDGE_FLANGE,
                SQUARE_GROOVE_SQUARE_BUTT,
                BEVEL_GROOVE_SINGLE_V_BUTT,
                BEVEL_GROOVE_SINGLE_BEVEL_BUTT,
                SINGLE_V_BUTT_WITH_BROAD_ROOT_FACE,
                SINGLE_BEVEL_BUTT_WITH_BROAD_ROOT_FACE,
                U_GROOVE_SINGLE_U_BUTT,
                J_GROOVE_J_BUTT,
                BEVEL_BACKING,
                FILLET,
                PLUG,
                SPOT,
                SEAM,
                SLOT,
                FLARE_BEVEL_GROOVE,
                FLARE_V_GROOVE,
                CORNER_FLANGE,
                PARTIAL_PENETRATION_SINGLE_BEVEL_BUTT_PLUS_FILLET,
                PARTIAL_PENETRATION_SQUARE_GROOVE_PLUS_FILLET,
                _MELT_THROUGH,
                STEEP_FLANKED_BEVEL_GROOVE_SINGLE_V_BUTT,
                STEEP_FLANKED_BEVEL_GROOVE_SINGLE_BEVEL_BUTT,
                EDGE,
                ISO_SURFACING,
                FOLD,
                INCLINED
            }
            /// <summary>
            /// Size, RootFace, EffectiveThroat and RootOpening are multiplied by 1000 when applied;
            /// Angle, Length and Pitch are passed unchanged.
            /// </summary>
            internal double Size;
            internal double Angle;
            internal string Prefix = "";
            internal double Length;
            internal double Pitch;
            internal double RootFace;
            internal double EffectiveThroat;
            internal double RootOpening;
            internal WeldType Type;
            internal WeldContour Contour;
            internal WeldFinish Finish;
            /// <summary>
            /// Leaves every number at zero and every enum at NONE, with an empty Prefix.
            /// </summary>
            internal TEKLAWeldLineProperties() { }
            internal TEKLAWeldLineProperties(string prefix, double size, WeldType type, double angle, WeldContour contour, WeldFinish finish, double length
                , double pitch, double rootFace, double throat, double rootOpening)
            {
                this.Prefix = prefix; this.Size = size; this.Type = type; this.Angle = angle; this.Contour = contour; this.Finish = finish;
                this.Length = length; this.Pitch = pitch; this.RootFace = rootFace; this.EffectiveThroat = throat; this.RootOpening = rootOpening;
            }
            /// <summary>
            /// The same values go either to the Above or to the Below properties, e.g. Size 0.006
            /// with above = true sets SizeAbove to 6.
            /// </summary>
            internal void ApplyToWeld(TSM.Weld weld, bool above)
            {
                if(above)
                {
                    weld.PrefixAboveLine = Prefix;
                    weld.SizeAbove = Size*1000;
                    weld.AngleAbove = Angle;
                    weld.LengthAbove=Length;
                    weld.PitchAbove = Pitch;
                    weld.RootFaceAbove= RootFace*1000;
                    weld.EffectiveThroatAbove = EffectiveThroat*1000;
                    weld.RootOpeningAbove = RootOpening*1000;
                    weld.TypeAbove = (TSM.BaseWeld.WeldTypeEnum)Type;
                    weld.ContourAbove = (TSM.BaseWeld.WeldContourEnum)Contour;
                    weld.FinishAbove = (TSM.BaseWeld.WeldFinishEnum)Finish;
                }
                else
                {
                    weld.PrefixBelowLine = Prefix;
                    weld.SizeBelow = Size * 1000;
                    weld.AngleBelow = Angle;
                    weld.LengthBelow = Length;
                    weld.PitchBelow = Pitch;
                    weld.RootFaceBelow = RootFace * 1000;
                    weld.EffectiveThroatBelow = EffectiveThroat * 1000;
                    weld.RootOpeningBelow = RootOpening * 1000;
                    weld.TypeBelow = (TSM.BaseWeld.WeldTypeEnum)Type;
                    weld.ContourBelow = (TSM.BaseWeld.WeldContourEnum)Contour;
                    weld.FinishBelow = (TSM.BaseWeld.WeldFinishEnum)Finish;
                }
            }
        }

        public class TEKLAWeldProperties
        {
            /// <summary>
            /// Values start at 1 so that the integer cast to WeldPositionEnum lines up with Tekla's
            /// position values.
            /// </summary>
            public enum Position
            {
                PLUS_X = 1,
                MINUS_X = 2,
                PLUS_Y = 3,
                MINUS_Y = 4,
                PLUS_Z = 5,
                MINUS_Z = 6
            }
            public enum NDTInspection
            {
                NONE,
                A,
                B,
                C,
                D,
                E
            }
            public enum ElectrodeClassification
            {
                NONE,
                ELECTRODE_35,
                ELECTRODE_42,
                ELECTRODE_50,
                ELECTRODE_E60XX,
                ELECTRODE_E70XX,
                ELECTRODE_E80XX,
                ELECTRODE_E90XX
            }
            public enum Process
            {
                NONE,
                SMAW,
                SAW,
                GMAW,
                FCAW,
                ESW,
                EGW
            }
            internal string Standard = "";
            internal string ReferenceText = "";
            internal bool IsPenetrating;
            /// <summary>
            /// Without the full constructor a weld is around, shop welded, connects assemblies and
            /// has position PLUS_X.
            /// </summary>
            internal bool AroundWeld = true;
            internal bool ShopWeld = true;
            internal bool ConnectAssemblies = true;
            internal NDTInspection Inspection;
            internal Position WeldPosition = Position.PLUS_X;
            /// <summary>
            /// The full constructor may replace these sides with null, and ApplyWeldSettings then
            /// skips that side.
            /// </summary>
            internal TEKLAWeldLineProperties AboveLine = new TEKLAWeldLineProperties();
            internal TEKLAWeldLineProperties BelowLine = new TEKLAWeldLineProperties();
            internal ElectrodeClassification Electrode;
            internal double ElectrodeStrength;
            internal double ElectrodeCoefficient;
            internal Process ProcessType;
            /// <summary>
            /// Stays null until AddIfcFastenerType builds it, and is reused by every later call.
            /// </summary>
            internal IfcFastenerType FastenerType;
            internal TEKLAWeldProperties() { }
            internal TEKLAWeldProperties(string standard, string referenceText, bool isPenetrating, bool aroundWeld, bool shopWeld, NDTInspection inspection, bool connectAssemblies, Position position, ElectrodeClassification electrode,
                double strength, double coefficient, Process process, TEKLAWeldLineProperties above, TEKLAWeldLineProperties below)
            {
                this.Standard = standard;
                this.ReferenceText = referenceText;
                this.IsPenetrating = isPenetrating;
                this.AroundWeld = aroundWeld;
                this.ShopWeld = shopWeld;
                this.Inspection = inspection;
                this.ConnectAssemblies = connectAssemblies;
                this.WeldPosition = position;
                this.Electrode = electrode;
                this.ElectrodeStrength = strength;
                this.ElectrodeCoefficient = coefficient;
                this.ProcessType = process;
                this.AboveLine = above;
                this.BelowLine = below;
            }
            /// <summary>
            /// Scalar settings are copied first, then each non-null weld line side.
            /// </summary>
            internal void ApplyWeldSettings(TSM.Weld weld)
            {
                weld.Standard = Standard;
                weld.ReferenceText = ReferenceText;
                weld.AroundWeld = AroundWeld;
                weld.ShopWeld = ShopWeld;
                weld.ConnectAssemblies = ConnectAssemblies;
                weld.ElectrodeStrength = ElectrodeStrength;
                weld.ElectrodeCoefficient = ElectrodeCoefficient;
                weld.NDTInspection = (TSM.BaseWeld.WeldNDTInspectionEnum)Inspection;
                weld.ElectrodeClassification = (TSM.BaseWeld.WeldElectrodeClassificationEnum)Electrode;
                weld.ProcessType = (TSM.BaseWeld.WeldProcessTypeEnum)ProcessType;
                weld.Position = (TSM.Weld.WeldPositionEnum)WeldPosition;
                if(AboveLine != null)
                    AboveLine.ApplyToWeld(weld, true);
                if(BelowLine!= null)
                    BelowLine.ApplyToWeld(weld, false);
            }
            /// <summary>
            /// The type is built once, in the database of the first call; later calls, even with
            /// another database, keep that first type. With a non-empty Standard, IFC2x3 gets an
            /// IfcClassificationReference named after it, and later releases get an
            /// IfcClassification.
            /// </summary>
            internal void AddIfcFastenerType(DatabaseIfc db)
            {
                if (FastenerType == null)
                {
                    FastenerType = new IfcFastenerType(db, "TEKLA Weld", IfcFastenerTypeEnum.WELD);
                    if(!string.IsNullOrEmpty(Standard))
                    {
                        if(db.Release == ReleaseVersion.IFC2x3)
                            new IfcRelAssociatesClassification(new IfcClassificationReference(db) { Name = Standard }, FastenerType);
                        else
                            new IfcRelAssociatesClassification(new IfcClassification(db, Standard), FastenerType);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A Tekla component joining one primary part to one or more secondary parts, chosen by name
    /// and Number.
    /// </summary>
    public class TEKLAConnection : StructObj
    {
        internal TEKLAPart PrimaryPart;
        internal List<TEKLAPart> SecondaryParts = new List<TEKLAPart>();
        internal int Number;
        internal string AttributesFile = "";
        public TEKLAConnection() { }
        /// <summary>
        /// The secondaries list is stored by reference, not copied.
        /// </summary>
        internal TEKLAConnection(string name, int number, TEKLAPart primary,  List<TEKLAPart> secondaries) : base(0, name)
        {
            this.PrimaryPart = primary;  this.SecondaryParts = secondaries; this.Number = number;
        }

        /// <summary>
        /// Attributes are loaded from AttributesFile, when one is given, before the parts are set.
        /// </summary>
        internal void CreateConnection(TEKLAPart.GenerateOptions options)
        {
            Tekla.Structures.Model.Connection connection = new Tekla.Structures.Model.Connection();
            connection.Name = name;
            connection.Number = Number;
            if (!string.IsNullOrEmpty(AttributesFile))
                connection.LoadAttributesFromFile(AttributesFile);
            connection.SetPrimaryObject(PrimaryPart.GetModelPart(options));
            // One secondary goes through SetSecondaryObject; any other count, including zero, is
            // converted in order into an ArrayList for SetSecondaryObjects.
            if (SecondaryParts.Count == 1)
                connection.SetSecondaryObject(SecondaryParts[0].GetModelPart(options));
            else
                connection.SetSecondaryObjects(new ArrayList(SecondaryParts.ConvertAll<TSM.Part>(delegate (TEKLAPart part) { return part.GetModelPart(options); })));
            // Modify follows Insert, and neither result is checked.
            connection.Insert();
            connection.Modify();
        }

        /// <summary>
        /// Always true here; subclasses may override it to refuse export.
        /// </summary>
        internal virtual bool CanExportToIfc(DatabaseIfc db, IfcProduct product, IfcElement el)
        {
            return true;
        }
    }

    public class TEKLAControlGeometry : StructObj
    {
        public TEKLAControlGeometry() { }
        /// <summary>
        /// The base returns false. Both overrides in this file return true once they have inserted
        /// or modified the model object.
        /// </summary>
        internal virtual bool ApplyToModel(TEKLAPart.GenerateOptions options)
        {
            return false;
        }
    }
    public class TeklaControlPoint : TEKLAControlGeometry
    {
        /// <summary>
        /// Stays Unset until the constructor assigns a point.
        /// </summary>
        internal Point3d Location = Point3d.Unset;
        internal TeklaControlPoint( Point3d pt, string tag) { this.Location = pt; this.name = tag; }
        internal override bool ApplyToModel(TEKLAPart.GenerateOptions options)
        {
            string id = uuid.ToString();
            // Points already in the model, found by uuid in controlObjects.Points, are moved in place. New ones are
            // inserted with the uuid both as their identifier and as a user property.
            if (options.controlObjects.Points.ContainsKey(uuid))
            {
                TSM.ControlPoint cp = options.controlObjects.Points[uuid];
                // E.g. Location (1, 2, 0.5) becomes (1000, 2000, 500).
                cp.Point = new TSG.Point(Location.X * 1000, Location.Y * 1000, Location.Z * 1000);
                cp.Modify();
            }
            else
            {
                TSM.ControlPoint controlPoint = new TSM.ControlPoint();
                controlPoint.Point = new TSG.Point(Location.X * 1000, Location.Y * 1000, Location.Z * 1000);
                controlPoint.Identifier = new Tekla.Structures.Identifier(uuid);
                controlPoint.Insert();
                // The uuid string is stored under a property name looked up from the resource
                // strings, and only when the point is new.
                controlPoint.SetUserProperty(ResourceStringLoader.Lookup(16674), id);
            }
            return true;
        }
    }

    public class TEKLAControlCurve : TEKLAControlGeometry
    {
        /// <summary>
        /// Multiplied by 1000 when copied onto a Tekla control line.
        /// </summary>
        internal double Extension;
        public TEKLAControlCurve() { }
    }
    public class TEKLAControlLine : TEKLAControlCurve
    {
        /// <summary>
        /// Copied to IsMagnetic on both insert and update.
        /// </summary>
        internal bool mag;
        internal Line Segment = Line.Unset;
        internal TEKLAControlLine( Line ln, string tag, System.Drawing.Color color, bool mag, double extension)
        {
            this.Segment = ln; name = tag; this.color = color; this.mag = mag; this.Extension = extension;
        }
        internal override bool ApplyToModel(TEKLAPart.GenerateOptions options)
        {
            string id = uuid.ToString();
            // An existing line, looked up by uuid in controlObjects.Lines, is updated. Otherwise a new one is
            // created with the uuid as its identifier.
            if (options.controlObjects.Lines.ContainsKey(uuid))
            {
                TSM.ControlLine controlLine = options.controlObjects.Lines[uuid];
                controlLine.Line = new TSG.LineSegment(new TSG.Point(Segment.FromX * 1000, Segment.FromY * 1000, Segment.FromZ * 1000),
                    new TSG.Point(Segment.ToX * 1000, Segment.ToY * 1000, Segment.ToZ * 1000));
                // An update replaces the identifier with name when name is non-empty, while a new
                // line always gets the uuid identifier and ignores name.
                if (!string.IsNullOrEmpty(name))
                    controlLine.Identifier = new Tekla.Structures.Identifier(name);
                TSM.ControlLine.ControlLineColorEnum enumValue = new TSM.ControlLine.ControlLineColorEnum();
                // The color is set only when Color.Name matches a member of Tekla's colour enum,
                // case-sensitively. Otherwise an existing line keeps its colour and a new one
                // keeps the default.
                if (Enum.TryParse<TSM.ControlLine.ControlLineColorEnum>(color.Name, out enumValue))
                    controlLine.Color = enumValue;
                controlLine.Extension = Extension * 1000;
                controlLine.IsMagnetic = mag;
                controlLine.Modify();
                return true;
            }
            else
            {
                TSM.ControlLine controlLine = new TSM.ControlLine();
                controlLine.Identifier = new Tekla.Structures.Identifier(uuid);
                controlLine.Line = new TSG.LineSegment(new TSG.Point(Segment.FromX * 1000, Segment.FromY * 1000, Segment.FromZ * 1000),
                    new TSG.Point(Segment.ToX * 1000, Segment.ToY * 1000, Segment.ToZ * 1000));
                TSM.ControlLine.ControlLineColorEnum enumValue = new TSM.ControlLine.ControlLineColorEnum();
                if (Enum.TryParse<TSM.ControlLine.ControlLineColorEnum>(color.Name, out enumValue))
                    controlLine.Color = enumValue;
                controlLine.Extension = Extension * 1000;
                controlLine.IsMagnetic = mag;
                // Both branches return true without checking whether Insert or Modify succeeded.
                controlLine.Insert();
                return true;
            }
        }
    }
}
