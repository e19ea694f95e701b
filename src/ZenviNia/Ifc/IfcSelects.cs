/*
 * Declares marker interfaces that let unrelated entity classes share select types, plus a shell
 * contract that exposes its faces.
 */
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    public interface IfcLayeredItem { }
    public interface IfcGeometricSetSelect { }
    public interface IfcBooleanOperand { }
    public interface IfcAxis2Placement { }
    public interface IfcShell
    {
        SET<IfcFace> CfsFaces { get; }
    }
}
