/*
 * Reads a prompt-set XML file into memory and writes it to the database as one promptlang row plus
 * one prompt row per prompt element. PromptSet parses the info header, language options and
 * description, then builds a Prompt from each prompt element, and each Prompt trims, truncates and
 * checks its own fields. PromptSetImporter inserts the header first, reads back its generated key,
 * and uses it as the foreign key of every prompt row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace _BRIVOLIACloudDBManager
{
    internal class Prompt
    {
        internal string PromptCode = string.Empty;
        internal string PromptFile = string.Empty;
        internal string Transcription = string.Empty;
        /// <summary>
        /// Every exception in here, including those from Validate, is passed on to the caller, so a
        /// bad element yields no Prompt.
        /// </summary>
        internal Prompt(XElement node)
        {
            try
            {
                if (node.Attribute("id") == null)
                    throw new Exception("'id' attribute is specified in prompt description");
                if (node.Attribute("file") == null)
                    throw new Exception("'file' attribute not specified prompt description");
                var descr = node.Element("description");
                if (descr == null)
                    throw new Exception("description is not provided for prompt");

                PromptCode = node.Attribute("id").Value.Trim();
                // Code and transcription are cut to 255 characters rather than rejected; the file
                // name is not cut, and Validate rejects it above 260.
                if (PromptCode.Length > 255)
                    PromptCode = PromptCode.Substring(0, 255);
                PromptFile = node.Attribute("file").Value.Trim();
                Transcription = descr.Value.Trim();
                if (Transcription.Length > 255)
                    Transcription = Transcription.Substring(0, 255);
                Validate();
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Runs only after truncation, so code and transcription already meet the 255 limit when
        /// checked here.
        /// </summary>
        void Validate()
        {
            if (string.IsNullOrEmpty(PromptCode))
                throw new Exception("prompt code is not specified");
            if (string.IsNullOrEmpty(PromptFile))
                throw new Exception("file name is not specified");
            if (PromptFile.Length > 260)
                throw new Exception("prompt filename is too long");
            if (!PromptSet.CheckFileNameIsOk(PromptFile))
                throw new Exception("Invalid prompt File Name");
            if (string.IsNullOrEmpty(Transcription))
                throw new Exception("description in not specified");
        }
    }
    internal class PromptSet
    {
        internal bool UseAltNumber = false;
        internal List<Prompt> PromptList = new List<Prompt>();
        internal string Language = "";
        internal int PromptSetType = 1;
        internal string Name = "";
        internal string Version = "";
        internal string Description = "";
        internal string Folder = "";

        /// <summary>
        /// XDocument.Load throws on an unreadable or malformed file, and a missing info or prompts
        /// element or a missing language, id or name attribute makes this throw a
        /// NullReferenceException.
        /// </summary>
        internal PromptSet(string Filename)
        {
            var doc = XDocument.Load(Filename);
            var infoNode = doc.Root.Element("info");
            var langOptsNode = infoNode.Element("langopts");
            var descriptionNode = infoNode.Element("description");
            // Lower-cased invariantly, e.g. "EN-US" becomes "en-us".
            Language = infoNode.Attribute("language").Value.ToLowerInvariant();
            // The set type stays 1 when the system attribute is absent; a non-numeric value throws
            // from Convert.ToInt32.
            if (infoNode.Attribute("system") != null)
                PromptSetType = Convert.ToInt32(infoNode.Attribute("system").Value);
            Folder = infoNode.Attribute("id").Value;
            if (!CheckFileNameIsOk(Folder))
                throw new Exception("Invalid filename");
            Name = infoNode.Attribute("name").Value;
            if (infoNode.Attribute("version") != null)
            {
                Version = infoNode.Attribute("version").Value;
                if (Version.Length > 255)
                    Version = Version.Substring(0, 255);
            }
            // A num_style of 0 clears UseAltNumber and any other integer sets it; non-numeric text
            // becomes "invalid numbering style", while an out-of-range number escapes as an
            // OverflowException.
            if (langOptsNode != null && langOptsNode.Attribute("num_style") != null)
            {
                int number_Style = 0;
                try
                {
                    number_Style = Convert.ToInt32(langOptsNode.Attribute("num_style").Value);
                }
                catch (FormatException)
                {
                    throw new Exception("invalid numbering style");
                }
                UseAltNumber = number_Style == 0 ? false : true;
            }
            if (descriptionNode != null)
            {
                Description = descriptionNode.Value;
                if (Description.Length > 255)
                    Description = Description.Substring(0, 255);
            }
            // process prompts
            foreach (var pNode in doc.Root.Element("prompts").Elements("prompt"))
            {
                PromptList.Add(new Prompt(pNode));
            }
        }

        /// <summary>
        /// True when no character is in the platform's invalid path set, so the result depends on
        /// the OS; slashes are let through explicitly, which allows subfolders, and an empty name
        /// passes.
        /// </summary>
        internal static bool CheckFileNameIsOk( string fileName )
        {
            var InvalidChars = Path.GetInvalidPathChars();
            return !fileName.Any(x => x != '/' && x != '\\' && InvalidChars.Any(y => y == x));
        }
    }

    public static class PromptSetImporter
    {
        /// <summary>
        /// Returns true whenever it returns at all; parse and database failures surface as
        /// exceptions.
        /// </summary>
        public static bool ImportPromptSetFromXml(IDBConnection connection, string xmlFileName )
        {
            var ps = new PromptSet(xmlFileName);
            ImportToDatabase(connection, ps);
            return true;
        }

        static void ImportToDatabase(IDBConnection connection, PromptSet ps)
        {
            // Stays 0 if the insert hands no record to the read action.
            var idprompt = 0;
            // The language value fills both langcode and culturecode, and RETURNING * lets the
            // read action pick up the new idpromptlang.
            connection.Execute(
                "INSERT INTO promptlang (langcode,culturecode,promptsettype,promptsetname,usealtnumber,folder,version,description) " +
                "VALUES (:language,:language,:promptsettype,:promptsetname,:usealtnumber,:folder,:version,:description) RETURNING *",
                new Dictionary<string, object>
                {
                    { "language", ps.Language },
                    { "promptsettype", ps.PromptSetType },
                    { "promptsetname", ps.Name },
                    { "usealtnumber", ps.UseAltNumber },
                    { "folder", ps.Folder },
                    { "version", ps.Version },
                    { "description", ps.Description },
                },
                x => idprompt = (int)x["idpromptlang"]);
            // Has to run after the header insert, because each row needs the key captured above.
            foreach (var p in ps.PromptList)
                connection.ExecuteScript(
                    "INSERT INTO prompt (fkidpromptlang,promptcode,transcription,file) " +
                    "VALUES (:fkidpromptlang,:promptcode,:transcription,:file)",
                    new Dictionary<string, object>
                    {
                        { "fkidpromptlang", idprompt },
                        { "promptcode", p.PromptCode },
                        { "transcription", p.Transcription },
                        { "file", p.PromptFile }
                    });
        }
    }
}
