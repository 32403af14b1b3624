/*
 * Reduces any recording profile name to low, mid or high and maps it to the converter profile
 * string configured for that level. Input is trimmed and lower-cased, and null, blank or unknown
 * names fall back to mid.
 */
namespace McuRouter
{
    public static class ConverterTools
    {
        public const string RECORDING_PROFILE_LOW = "low";
        public const string RECORDING_PROFILE_MEDIUM = "mid";
        public const string RECORDING_PROFILE_HIGH = "high";

        public static string GetProfileValue(string p)
        {
            p = GetProfile(p);
            switch (p)
            {
                case RECORDING_PROFILE_LOW: return Config.ConverterProfileLow;
                case RECORDING_PROFILE_MEDIUM: return Config.ConverterProfileMedium;
                case RECORDING_PROFILE_HIGH: return Config.ConverterProfileHigh;
            }
            return "";
        }

        /// <summary>
        /// E.g. " HIGH " becomes high, and "ultra", "" or null become mid, so GetProfileValue gets
        /// one of the three constants.
        /// </summary>
        public static string GetProfile(string p)
        {
            if (string.IsNullOrEmpty(p))
            {
                return RECORDING_PROFILE_MEDIUM;
            }

            p = p.Trim().ToLowerInvariant();
            if (p == ""
                || (p != RECORDING_PROFILE_LOW
                    && p != RECORDING_PROFILE_MEDIUM
                    && p != RECORDING_PROFILE_HIGH))
            {
                return RECORDING_PROFILE_MEDIUM;
            }

            return p;
        }
    }
}
