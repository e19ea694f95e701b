// Stand-in for Grasshopper (Grasshopper.Kernel.Types): goo wrappers that carry values between parameters, written for ZenviNia's calls.
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Grasshopper's IGH_Goo also declares CastFrom, IsValid, TypeName and Duplicate; this stub's
    /// interface keeps only the two members used here.
    /// </summary>
    public interface IGH_Goo
    {
        bool CastTo<Q>(ref Q target);
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T mValue;

        protected GH_Goo(T internal_data)
        {
            mValue = internal_data;
        }

        public virtual T Value
        {
            get { return mValue; }
            set { mValue = value; }
        }

        public abstract bool IsValid { get; }

        public abstract string TypeName { get; }

        public abstract string TypeDescription { get; }

        public abstract IGH_Goo Duplicate();

        public abstract override string ToString();

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (mValue is Q)
            {
                target = (Q)(object)mValue;
                return true;
            }
            return false;
        }

        public virtual object ScriptVariable()
        {
            return mValue;
        }

        // The base type stores nothing of its own.
        public virtual bool Read(GH_IReader reader)
        {
            return true;
        }

        public virtual bool Write(GH_IWriter writer)
        {
            return true;
        }
    }
}
