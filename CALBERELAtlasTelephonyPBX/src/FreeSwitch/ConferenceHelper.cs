namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// Helper class with conference specific methods.
    /// </summary>
    internal static class ConferenceHelper
    {
        /// <summary>
        /// Method performs a range check of the given value and returns a correct value.
        /// </summary>
        /// <param name="a_volume">Value to verify.</param>
        /// <returns>Correct value.</returns>
        public static int VerifyVolume(int a_volume)
        {
            // Clamps to the range -4 to 4 inclusive. For example, -7 gives -4, 9 gives 4, and 2
            // stays 2.
            if (a_volume < -4)
                return -4;
            else if (a_volume > 4)
                return 4;
            else
                return a_volume;
        }

        /// <summary>
        /// Method performs a range check of the given value and returns a correct value.
        /// </summary>
        /// <param name="a_energy">Value to verify.</param>
        /// <returns>Correct value.</returns>
        public static int VerifyEnergy(int a_energy)
        {
            // Only negatives are raised to 0, so -3 gives 0. There is no upper limit, so 500 stays
            // 500.
            return (a_energy < 0) ? 0 : a_energy;
        }
    }
}
