// Stand-in for Grasshopper (GH_IO.Serialization): reader and writer handed to goo values when a document is read or saved, written for ZenviNia's calls.
namespace GH_IO.Serialization
{
    public interface GH_IReader
    {
    }

    public interface GH_IWriter
    {
    }
}
