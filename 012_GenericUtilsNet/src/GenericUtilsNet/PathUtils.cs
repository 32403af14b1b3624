using System;
using System.IO;

namespace GenericUtilsNet
{
    /// <summary>
    /// Folders of the phone system's data. The root is the folder named by the environment
    /// variable BACKEND_APPDATA (a folder of the run's own); without it, a folder under the
    /// user's local application data. Layout under the root:
    /// Bin (settings files), Data/Logs (global logs), Data/Http/wwwroot/user_images (profile
    /// pictures) and Instance1 (the instance: its Data, Bin, Scripts, Temp).
    /// </summary>
    public static class PathUtils
    {
        public const string AppDataVariable = "BACKEND_APPDATA";

        public static string GetAppDataPath()
        {
            var root = Environment.GetEnvironmentVariable(AppDataVariable);
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PhoneSystem");
            return Path.GetFullPath(root);
        }

        public static string GetAppDataBinPath() => Path.Combine(GetAppDataPath(), "Bin");

        public static string GetAppDataLogPath() => Path.Combine(GetAppDataPath(), "Data", "Logs");

        public static string GetAppDataInstancePath() => Path.Combine(GetAppDataPath(), "Instance1");

        public static string GetUserImagesPath() => Path.Combine(GetAppDataPath(), "Data", "Http", "wwwroot", "user_images");

        /// <summary>Per-user resources of the extensions: &lt;root&gt;/&lt;user&gt;/Notifications/&lt;id&gt;.</summary>
        public static string GetExtensionResourcePath() => Path.Combine(GetAppDataInstancePath(), "Data", "Http", "Interface", "ExtensionResources");
    }
}
