/*
 * Converts controller settings between their enum forms and the strings stored in records and
 * written to config files, and supplies the string defaults Load uses for empty fields.
 */
using GenericUtilsNet;

namespace _BRIVOLIA.SBC
{
    public static class SbcConfig
    {
        public enum LogLevel { Off = 0, Low, Medium, Verbose }
        public static string DefaultAudioPort { get { return "20000"; } }
        public static string DefaultLogFileSize { get { return "100"; } }
        public static string DefaultLogLevel { get { return "ERR"; } }
        /// <summary>
        /// Undefined enum values fall back to Low's string "ERR", so the output is always a name
        /// StringToLogLevel recognises.
        /// </summary>
        public static string ConfigToString(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Off:
                    return "NONE";
                case LogLevel.Low:
                    return "ERR";
                case LogLevel.Medium:
                    return "DEBUG";
                case LogLevel.Verbose:
                    return "VERBOSE";
            }
            return ConfigToString(LogLevel.Low);
        }
        /// <summary>
        /// Matches exact, case-sensitive strings; anything else, including "err" or null, becomes
        /// Low, the same result as "ERR".
        /// </summary>
        public static LogLevel StringToLogLevel(string logLevel)
        {
            if (logLevel == "ERR")
                return LogLevel.Low;
            else if (logLevel == "DEBUG")
                return LogLevel.Medium;
            else if (logLevel == "NONE")
                return LogLevel.Off;
            else if (logLevel == "VERBOSE")
                return LogLevel.Verbose;
            else
                return LogLevel.Low;
        }

        public enum Security { TCP = 0, TLS = 1 }
        public static string DefaultSecurity { get { return "1"; } }
        /// <summary>
        /// Writes the numeric value, so TLS gives "1", the form Load reads with int.Parse and casts
        /// back.
        /// </summary>
        public static string ConfigToString(Security level)
        {
            return ((int)level).ToString();
        }

        public static string DefaultRtpPort { get { return "64"; } }

        /// <summary>
        /// "1" and "0" are the forms Load compares against "1" when reading flags back.
        /// </summary>
        public static string ConfigToString(bool b)
        {
            if (b)
                return "1";
            else
                return "0";
        }
    }
}
