using System;
using System.Reflection;

namespace GenericUtilsNet
{
    /// <summary>Version of this build of the back end, taken from the file version of this assembly.</summary>
    public static class StaticVersion
    {
        public static Version FileVersion { get; } = ReadFileVersion();

        /// <summary>Product token for User-Agent headers and API client names, e.g. "PhoneSystem/1.0.0.0".</summary>
        public static string UserAgent { get; } = "PhoneSystem/" + FileVersion;

        private static Version ReadFileVersion()
        {
            var assembly = typeof(StaticVersion).Assembly;
            var text = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            return Version.TryParse(text, out var version) ? version : assembly.GetName().Version ?? new Version(1, 0, 0, 0);
        }
    }
}
