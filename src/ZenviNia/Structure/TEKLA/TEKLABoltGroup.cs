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
        internal TEKLABoltActive bxl = null;
        internal TEKLABoltProperties bxm = null;
        internal List<TEKLAPart> Members = new List<TEKLAPart>();

        protected TEKLABoltGroup()
        {
        }
        protected TEKLABoltGroup(TEKLABoltProperties prop, TEKLABoltActive active, List<TEKLAPart> members)
        {
            bxm = prop;
            bxl = active;
            if (members != null)
                Members.AddRange(members);
        }
        // The bolts go to the connected part and through the model parts of the members; size,
        // standard and hole tolerance go from metres to millimetres.
        internal void bxr(TSM.BoltGroup bg, TSM.Part connectedPart, TEKLAPart.GenerateOptions options)
        {
            bg.PartToBoltTo = connectedPart;
            foreach (TEKLAPart member in Members)
            {
                TSM.Part part = member.__nffdd50dda2e596e1a951fe52(options);
                if (part == null || part == connectedPart)
                    continue;
                if (bg.PartToBeBolted == null)
                    bg.PartToBeBolted = part;
                else
                    bg.AddOtherPartToBolt(part);
            }
            if (bxm != null)
            {
                bg.BoltStandard = bxm.Standard;
                bg.BoltSize = bxm.byg * 1000;
                bg.Tolerance = bxm.Tolerance * 1000;
            }
        }
        internal abstract TSM.BoltGroup __n5af0acca57065538ce20fc86(TSM.Part connectedPart, TEKLAPart.GenerateOptions options);
        internal abstract List<Mesh> CreateSphereMeshes();
        // The fastener type shared by the groups of these bolt properties.
        internal virtual bool ExportFastenerToIfc(Ifc.IfcProduct product, Ifc.IfcElement el)
        {
            if (bxm != null)
                bxm.AddIfcFastenerType(el.Database);
            return true;
        }
    }

    /// <summary>
    /// Bolt standard and sizes in metres: byg the diameter, byi the length drawn in IFC; byp asks
    /// for the true-colour display of the group.
    /// </summary>
    public class TEKLABoltProperties
    {
        internal string Standard = "";
        internal double byg;
        internal double Tolerance;
        internal double byi;
        internal bool byp;
        internal Ifc.IfcFastenerType byq = null;

        internal TEKLABoltProperties(string standard, double diameter, double tolerance, double length, bool trueColor)
        {
            Standard = standard ?? "";
            byg = diameter;
            Tolerance = tolerance;
            byi = length;
            byp = trueColor;
        }
        // Made once for these properties; the first call fixes its database.
        internal void AddIfcFastenerType(Ifc.DatabaseIfc db)
        {
            if (byq == null)
                byq = new Ifc.IfcFastenerType(db, "TEKLA Bolt " + Standard + " " + (byg * 1000).ToString(ggBasic.ni), Ifc.IfcFastenerTypeEnum.USERDEFINED);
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
        internal void byc(TSM.BoltGroup bg)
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
