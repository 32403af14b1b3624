/*
 * Reads and writes INI data through the ini-parser library. Saving to a path writes a temporary
 * file first and then swaps it into place, keeping the previous file as a backup, so a failed
 * write leaves the old file whole. SetValue creates a missing section before it sets the key.
 */
using IniParser;
using IniParser.Model;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace IpUpdater
{
    public static class IniExtensions
    {
        /// <summary>
        /// There are three outcomes: a missing file gives empty data, a read or parse failure gives
        /// null with a warning, and otherwise the parsed data is returned. Callers must handle
        /// null.
        /// </summary>
        public static IniData ReadIniData(this string path, ILogger logger)
        {
            logger.LogInformation("Reading ini file path = {Filename}", path);
            if (!File.Exists(path))
            {
                logger.LogWarning("File '{Filename}' not exists", path);
                return new IniData();
            }

            try
            {
                using FileStream fileStream = File.OpenRead(path);
                return ReadIniData(fileStream);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Error reading ini file");
                return null;
            }
        }

        public static IniData ReadIniData(Stream file)
        {
            var streamParser = new StreamIniDataParser();
            // Disposing the reader also closes the caller's stream, so the stream can't be reused
            // afterwards.
            using var streamReader = new StreamReader(file);
            return streamParser.ReadData(streamReader);
        }

        public static void Save(this IniData iniData, Stream file)
        {
            var streamParser = new StreamIniDataParser();
            // Disposing the writer flushes the data and closes the caller's stream.
            using var streamWriter = new StreamWriter(file);
            streamParser.WriteData(streamWriter, iniData);
        }

        public static void Save(this IniData iniData, string path, ILogger logger)
        {
            string tempName = path + ".tmp";
            try
            {
                // A leftover temporary file from an earlier save is removed, and a failure is
                // ignored because FileMode.Create below truncates it anyway.
                if (File.Exists(tempName))
                {
                    File.Delete(tempName);
                }
            }
            catch
            {
            }

            // The block closes the temporary file before the swap, and FileShare.None keeps others
            // out while it is written.
            using (var fileStream = File.Open(tempName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                iniData.Save(fileStream);
            }

            if (File.Exists(path))
            {
                // Replace puts the new content in place and keeps the old file as path.bak,
                // overwriting any earlier backup. If this or Move throws, the exception propagates
                // and the .tmp file remains.
                File.Replace(tempName, path, path + ".bak");
            }
            else
            {
                File.Move(tempName, path);
            }

            logger.LogInformation("Ini file saved. path = {Filename}", path);
        }

        /// <summary>
        /// Adds the section if it is missing, then adds or overwrites the key. For example, setting
        /// "General", "Port", "5060" on data without General creates the section and then the key.
        /// </summary>
        public static void SetValue(this IniData iniData, string sectionName, string key, string value, ILogger logger)
        {
            logger.LogInformation("SetValue: sectionName = `{Name}`, key = `{Key}`, value = `{Value}`", sectionName, key, value);
            KeyDataCollection kdc = iniData[sectionName];
            if (kdc == null)
            {
                iniData.Sections.Add(new SectionData(sectionName));
                kdc = iniData[sectionName];
            }

            kdc[key] = value;
        }
    }
}
