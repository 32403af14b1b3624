using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GenericUtilsNet
{
    /// <summary>Small helpers shared by the parts: names and paths, files, hashes, numbers and times.</summary>
    public static partial class Utilities
    {
        public static readonly CultureInfo EnCulture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>Folder of the hotel module's data.</summary>
        public static string HotelDataPath => Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "HotelModule");

        static readonly string[] AudioExtensions = { ".wav", ".mp3", ".ogg", ".opus" };

        [GeneratedRegex(@"^((25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\.){3}(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])$")]
        public static partial Regex IPValidatorRegex();

        /// <summary>A plain file name: not empty, no folder part, no "." or "..", no character a file name can't hold.</summary>
        public static bool IsValidFilename(this string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                return false;
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && fileName.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0;
        }

        /// <summary>A relative path ("a/b/c.txt") whose every part is a plain file name, so it stays inside the folder it is joined to.</summary>
        public static bool IsValidSubPath(this string subPath)
        {
            if (string.IsNullOrEmpty(subPath) || Path.IsPathRooted(subPath))
                return false;
            return subPath.Split('/', '\\').All(IsValidFilename);
        }

        public static bool IsValidSubPathForDelete(this string subPath) => IsValidSubPath(subPath);

        /// <summary>A folder that can hold data: a full path with no "." or ".." parts and no invalid characters.</summary>
        public static bool IsSuitableLocation(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;
            return !path.Split('/', '\\').Any(part => part == "." || part == "..");
        }

        public static string MaxLen(this string value, int maxLength)
        {
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        public static int StringToInt(string value, int defaultValue = 0)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        public static decimal ConvertToDecimal(string value)
        {
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public static bool TryConvertToDecimal(string value, ref decimal result)
        {
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
                return false;
            result = parsed;
            return true;
        }

        /// <summary>The local time of this machine.</summary>
        public static DateTime ClientNow() => DateTime.Now;

        /// <summary>UTC time of a count of seconds since 1970-01-01.</summary>
        public static DateTime FromUnixTimestamp(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;

        public static bool EmailEquals(this string left, string right)
        {
            return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Puts an IPv6 address in brackets so that it can stand in a URL; other text is returned as it is.</summary>
        public static string SquareBracketsOverIpV6(this string address)
        {
            return address != null && IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 && !address.StartsWith('[')
                ? $"[{address}]"
                : address;
        }

        public static string BinaryToString(byte[] data, bool lowerCase)
        {
            return lowerCase ? Convert.ToHexStringLower(data) : Convert.ToHexString(data);
        }

        /// <summary>MD5 of the UTF-8 text, in hex.</summary>
        public static string CalcMD5Hash(string text, bool lowerCase)
        {
            return BinaryToString(MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)), lowerCase);
        }

        public static string CalcMD5Hash(Stream stream, bool lowerCase)
        {
            return BinaryToString(MD5.HashData(stream), lowerCase);
        }

        /// <summary>Writes the stream to a new file (replacing one that exists) and closes the stream.</summary>
        public static async Task WriteFileAsync(Stream source, string filePath)
        {
            await using (source)
            await using (var target = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                await source.CopyToAsync(target);
        }

        /// <summary>Deletes the files of a folder that match the pattern; a file that can't be deleted is left.</summary>
        public static void EraseFiles(string path, string searchPattern, bool recursive)
        {
            if (!Directory.Exists(path))
                return;
            foreach (var file in Directory.EnumerateFiles(path, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                try { File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Deletes the subfolders of a folder with all they hold; the folder itself stays.</summary>
        public static void EraseSubdirs(string path)
        {
            if (!Directory.Exists(path))
                return;
            foreach (var dir in Directory.EnumerateDirectories(path))
            {
                try { Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Total size in bytes of the files under the folder that match the pattern; 0 for a missing folder.</summary>
        public static ulong GetDirectorySize(string path, string searchPattern)
        {
            if (!Directory.Exists(path))
                return 0;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return (ulong)new DirectoryInfo(path).EnumerateFiles(searchPattern, options).Sum(f => f.Length);
        }

        /// <summary>The audio files (.wav, .mp3, .ogg, .opus) under the folder and its subfolders.</summary>
        public static IEnumerable<FileInfo> EnumerateAudioDirectory(string path)
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return new DirectoryInfo(path).EnumerateFiles("*", options)
                .Where(f => AudioExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Total size of the audio files under the folder; a folder that can't be read counts 0 and is logged.</summary>
        public static ulong GetAudioDirectorySize(string path, ILogger logger)
        {
            try
            {
                return Directory.Exists(path) ? (ulong)EnumerateAudioDirectory(path).Sum(f => f.Length) : 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger?.LogWarning(ex, "Can't measure the audio files in {Path}", path);
                return 0;
            }
        }
    }
}
