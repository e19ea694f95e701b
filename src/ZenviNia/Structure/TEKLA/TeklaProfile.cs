namespace ZenviNia.Structure.TEKLA
{
    /// <summary>
    /// A section named by its Tekla profile string; the reference line is fixed only when one
    /// other than DEFAULT is given.
    /// </summary>
    public class TeklaProfile : Props.StructPropSec
    {
        internal TEKLAPart.CastUnitTypeEnum mCastUnitType;

        internal TeklaProfile(string profile, string material, string cls, string materialLink, TEKLABeam.TeklaType type, TEKLAPart.CastUnitTypeEnum castUnit, Ifc.IfcCardinalPointReference refLine)
            : base(profile, material)
        {
            mClass = cls;
            mMaterialLink = materialLink;
            mType = type;
            mCastUnitType = castUnit;
            if (refLine != Ifc.IfcCardinalPointReference.DEFAULT)
                mReferenceLine = refLine;
        }
    }
}
