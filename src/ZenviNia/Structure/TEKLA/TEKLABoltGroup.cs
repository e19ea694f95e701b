using System.Collections.Generic;

using Rhino.Geometry;

using TSM = Tekla.Structures.Model;

namespace ZenviNia.Structure.TEKLA
{
    /// <summary>
    /// Bolts that join the members of the group to a connected part. The layout of the bolts is
    /// given by the subclass.
    /// </summary>
    public abstract class TEKLABoltGroup
    {
        internal TEKLABoltActive Active = null;
        internal TEKLABoltProperties Properties = null;
        internal List<TEKLAPart> Members = new List<TEKLAPart>();

        protected TEKLABoltGroup()
        {
        }
        protected TEKLABoltGroup(TEKLABoltProperties prop, TEKLABoltActive active, List<TEKLAPart> members)
        {
            Properties = prop;
            Active = active;
            if (members != null)
                Members.AddRange(members);
        }
        // The bolts go to the connected part and through the model parts of the members; size,
        // standard and hole tolerance go from metres to millimetres.
        internal void ApplyToBoltGroup(TSM.BoltGroup bg, TSM.Part connectedPart, TEKLAPart.GenerateOptions options)
        {
            bg.PartToBoltTo = connectedPart;
            foreach (TEKLAPart member in Members)
            {
                TSM.Part part = member.GetModelPart(options);
                if (part == null || part == connectedPart)
                    continue;
                if (bg.PartToBeBolted == null)
                    bg.PartToBeBolted = part;
                else
                    bg.AddOtherPartToBolt(part);
            }
            if (Properties != null)
            {
                bg.BoltStandard = Properties.Standard;
                bg.BoltSize = Properties.Diameter * 1000;
                bg.Tolerance = Properties.Tolerance * 1000;
            }
        }
        internal abstract TSM.BoltGroup CreateBoltGroup(TSM.Part connectedPart, TEKLAPart.GenerateOptions options);
        internal abstract List<Mesh> CreateSphereMeshes();
        // The fastener type shared by the groups of these bolt properties.
        internal virtual bool ExportFastenerToIfc(Ifc.IfcProduct product, Ifc.IfcElement el)
        {
            if (Properties != null)
                Properties.AddIfcFastenerType(el.Database);
            return true;
        }
    }

    /// <summary>
    /// Bolt standard and sizes in metres, Length being the length drawn in IFC; TrueColor asks for
    /// the true-colour display of the group.
    /// </summary>
    public class TEKLABoltProperties
    {
        internal string Standard = "";
        internal double Diameter;
        internal double Tolerance;
        internal double Length;
        internal bool TrueColor;
        internal Ifc.IfcFastenerType FastenerType = null;

        internal TEKLABoltProperties(string standard, double diameter, double tolerance, double length, bool trueColor)
        {
            Standard = standard ?? "";
            Diameter = diameter;
            Tolerance = tolerance;
            Length = length;
            TrueColor = trueColor;
        }
        // Made once for these properties; the first call fixes its database.
        internal void AddIfcFastenerType(Ifc.DatabaseIfc db)
        {
            if (FastenerType == null)
                FastenerType = new Ifc.IfcFastenerType(db, "TEKLA Bolt " + Standard + " " + (Diameter * 1000).ToString(ggBasic.ni), Ifc.IfcFastenerTypeEnum.USERDEFINED);
        }
    }

    /// <summary>
    /// Which items of each bolt assembly are made: the bolt itself, up to three washers and two nuts.
    /// </summary>
    public class TEKLABoltActive
    {
        internal bool Bolt, Washer1, Washer2, Washer3, Nut1, Nut2;

        internal TEKLABoltActive(bool bolt, bool washer1, bool washer2, bool washer3, bool nut1, bool nut2)
        {
            Bolt = bolt;
            Washer1 = washer1;
            Washer2 = washer2;
            Washer3 = washer3;
            Nut1 = nut1;
            Nut2 = nut2;
        }
        internal void ApplyTo(TSM.BoltGroup bg)
        {
            bg.Bolt = Bolt;
            bg.Washer1 = Washer1;
            bg.Washer2 = Washer2;
            bg.Washer3 = Washer3;
            bg.Nut1 = Nut1;
            bg.Nut2 = Nut2;
        }
    }
}
