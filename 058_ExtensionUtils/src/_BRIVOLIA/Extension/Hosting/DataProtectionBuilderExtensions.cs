/*
 * Data protection shared by the administration programs: one application name and one key
 * folder in the app data folder, so a token protected by one program is read by the others.
 */
using GenericUtilsNet;
using Microsoft.AspNetCore.DataProtection;

namespace _BRIVOLIA.Extension.Hosting;

public static class DataProtectionBuilderExtensions
{
    public const string AdminApplicationName = "PhoneSystemAdmin";

    public static IDataProtectionBuilder SetAdminApplicationName(this IDataProtectionBuilder builder) => builder
        .SetApplicationName(AdminApplicationName)
        .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "DataProtectionKeys")));
}
