/*
 * A beam object; the interface adds no members to IStructObj.
 */
namespace ZenviNia.Structure.Elements
{
    public interface IStructBeam : IStructObj
    {
    }
}
