/*
 * Checks whether text parses as XML and copies streams into files that are newly created or
 * truncated.
 */
using GenericUtilsNet;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace ProductUpdater.Utilities;

internal static class Utilities
{
    public static bool IsValidXml(string data)
    {
        // Only an XmlException means invalid; any other exception from parsing propagates to the
        // caller.
        try
        {
            SafeXDocument.Parse(data);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    public static void WriteFile(Stream s, string filePath)
    {
        using var f = File.Create(filePath);
        // Neither helper disposes or rewinds the source stream, so copying starts at its current
        // position.
        s.CopyTo(f);
    }

    public static async Task CopyStreamAsync(Stream stream, string destPath)
    {
        using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write);
        await stream.CopyToAsync(fileStream).ConfigureAwait(false);
    }
}
