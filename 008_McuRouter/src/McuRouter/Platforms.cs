/*
 * String names for client operating systems, with separate values for an unknown platform and an
 * unspecified one.
 */
namespace McuRouter
{
    public static class Platforms
    {
        /// <summary>
        /// UNKNOWN and UNSPECIFIED are lower-case while the named platforms keep their usual
        /// capitalization, so case-sensitive comparisons must use the exact text.
        /// </summary>
        public const string UNKNOWN = "unknown";
        public const string UNSPECIFIED = "unspecified";
        public const string WINDOWS = "Windows";
        public const string APPLE = "Apple";
        public const string LINUX = "Linux";
        public const string IPHONE = "iPhone";
        public const string IPAD = "iPad";
        public const string FREEBSD = "FreeBSD";
        public const string OPENBSD = "OpenBSD";
        public const string NETBSD = "NetBSD";
        public const string SUNOS = "SunOS";
        public const string OPENSOLARIS = "OpenSolaris";
        public const string ANDROID = "Android";
        public const string CROMEOS = "ChromeOS";
    }
}
