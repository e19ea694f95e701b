/*
 * Abstract StructObj base that adds the mVertCol flag, which defaults to true. Only the copy
 * constructor taking this same type carries the flag over.
 */
namespace ZenviNia.Structure
{
    public abstract class StructMergeableGeometry : StructObj
    {
        internal bool mVertCol = true;
        protected StructMergeableGeometry() : base()
        {
        }
        protected StructMergeableGeometry(IStructObj structObj) : base(structObj)
        {
        }
        protected StructMergeableGeometry(StructMergeableGeometry structObj) : base(structObj)
        {
            mVertCol = structObj.mVertCol;
        }
        protected StructMergeableGeometry(int id) : base(id)
        {
        }
    }
}
