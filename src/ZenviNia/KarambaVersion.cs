/*
 * An enumeration of version values, with None as its first and default member.
 */
namespace ZenviNia
{
    public enum KarambaVersion { None, v1_14, v1_15_Geb, v1_15_Ungeb, v1_15_Dneg, v2_1, v2_2 }
}
