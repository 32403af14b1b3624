/*
 * Reads one script element: its text, a Linux-only flag set only when the linux attribute is
 * exactly "true", and applied_to_version, which stays null when absent or unparsable.
 */
using System.Xml.Linq;

namespace Updater2Db;

public class SqlScriptBlock
{
    public bool LinuxOnly { get; }
    public string Script { get; }
    public ulong? Version { get; }

    public SqlScriptBlock(XElement elm)
    {
        LinuxOnly = elm.Attribute("linux")?.Value == "true";
        Script = elm.Value;

        var versionAttr = elm.Attribute("applied_to_version");
        if (versionAttr is null || !ulong.TryParse(versionAttr.Value, out var xversion))
        {
            return;
        }

        Version = xversion;
    }
}
