/*
 * Gives a string key made of S followed by the id, so 12 gives S12.
 */
namespace ZenviNia
{
    public static class ResourceStringLoader
    {
        public static string Lookup(int id)
        {
            return "S" + id;
        }
    }
}
