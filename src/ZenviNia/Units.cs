/*
 * Converts forces from newtons into named units, of which kips is the only one.
 */
namespace ZenviNia
{
    public static class Units
    {
        public enum Force { kip }

        public const double FeetToMetre = 0.3048;
        private const double NewtonsPerKip = 4448.2216152605;

        // Factor that turns newtons into the given unit.
        public static double getForceUnitFactor(Force unit)
        {
            switch (unit)
            {
                case Force.kip:
                    // One kip is 4448.22 N, so multiplying newtons by this factor gives kips.
                    return 1 / NewtonsPerKip;
                default:
                    return 1;
            }
        }
    }
}
