/*
 * Maps each *.version file in the app-data Integration folder to its trimmed text, keyed by the
 * file name without its extension. All reads and refreshes go through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;

using GenericUtilsNet;
using SOLLAVEX.Configuration.Templates;

namespace SOLLAVEX.Configuration;

public class PluginManager : IPluginManager
{
    public const string VersionExtension = ".version";
    private readonly string _integrationFolder;
    private readonly object _sync = new();
    private readonly Dictionary<string, string> _pluginVersions = new();

    public PluginManager(IPhoneSystem phoneSystem)
    {
        string appDataInstancePath = PathUtils.GetAppDataInstancePath();

        _integrationFolder = Path.Combine(appDataInstancePath, "Data", "Http", "Interface", "MyPhone", "Integration");

        // Scans once at construction; later changes on disk appear only after RefreshPlugins runs
        // again.
        RefreshPlugins();
    }


    public IList<Plugin> GetPlugins()
    {
        lock (_sync)
        {
            // Returns a new list, so later refreshes do not change what the caller holds.
            return _pluginVersions.Select(x => new Plugin
            {
                Name = x.Key,
                Version = x.Value
            }).ToList();
        }
    }


    public void RefreshPlugins()
    {
        lock (_sync)
        {
            // The map is cleared first, so a missing folder leaves it empty.
            _pluginVersions.Clear();

            if (Directory.Exists(_integrationFolder))
            {
                foreach (string item in Directory.EnumerateFiles(_integrationFolder, "*" + VersionExtension))
                {
                    string extensionVersion = File.ReadAllText(item).Trim();
                    // For example, chat.version containing " 1.2 " is stored as chat → "1.2".
                    _pluginVersions[Path.GetFileNameWithoutExtension(item)] = extensionVersion;
                }
            }
        }
    }


    public string GetVersionFor(string file)
    {
        lock (_sync)
        {
            // The key is the argument's file name without its extension, compared
            // case-sensitively; an unknown name returns an empty string.
            if (_pluginVersions.TryGetValue(Path.GetFileNameWithoutExtension(file), out var result))
            {
                return result;
            }

            return "";
        }
    }
}
