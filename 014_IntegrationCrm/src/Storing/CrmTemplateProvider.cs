/*
 * Keeps CRM lookup templates as XML files in one folder and serves them by reading that folder
 * again on every call. GetAll parses every *.xml file in the folder, logging and skipping any file
 * that fails to load, and the lookups filter that list ignoring case. Delete and Save find a
 * template's file through HasTemplateName, by the name stored inside the file rather than by the
 * file name. Save rewrites the matching file in place, or else creates a new file named after the
 * template with spaces removed and only letters and digits allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Integration.Crm.Engine;
using Microsoft.Extensions.Logging;

namespace Integration.Crm.Storing
{

    public partial class CrmTemplateProvider : ICrmTemplateProvider
    {
        /// <summary>
        /// Every read, delete and save works only on the *.xml files directly inside this folder.
        /// </summary>
        private readonly string _templatesFolder;
        private readonly ILogger<CrmTemplateProvider> logger;

        public CrmTemplateProvider(ILogger<CrmTemplateProvider> logger)
        {
            var dp = GenericUtilsNet.PathUtils.GetAppDataInstancePath();
            // The default location is Data/Http/Templates/crm under the application data instance
            // path.
            _templatesFolder = Path.Combine(dp, "Data", "Http", "Templates", "crm");
            this.logger = logger;
        }

        /// <summary>
        /// Uses the given folder instead of the application data path.
        /// </summary>
        public CrmTemplateProvider(ILogger<CrmTemplateProvider> logger, string templatesFolder)
        {
            this.logger = logger;
            this._templatesFolder = templatesFolder;
        }

        public List<CrmIntegrationTemplate> GetAll()
        {
            var result = new List<CrmIntegrationTemplate>();
            // A missing folder gives an empty list rather than an error.
            if (!Directory.Exists(_templatesFolder))
                return result;
            foreach (var file in Directory.EnumerateFiles(_templatesFolder, "*.xml"))
            {
                // A bad file is logged and left out, so the remaining templates still load.
                try
                {
                    using (var fileStream = File.OpenRead(file))
                        result.Add(fileStream.Read());
                }
                catch (Exception e)
                {
                    logger.LogError(e, "CRM: Unable to load CRM template {FileName}", file);
                }
            }
            
            return result;
        }

        public CrmIntegrationTemplate GetByCountryAndName(string country, string name)
        {
            // Reads and parses all files on each call. Returns the first template, in enumeration
            // order, whose country and name both match ignoring case, or null if none does.
            return GetAll().FirstOrDefault(t => country.Equals(t.Country, System.StringComparison.OrdinalIgnoreCase) 
                                                && name.Equals(t.Name, System.StringComparison.OrdinalIgnoreCase));
        }

        public CrmIntegrationTemplate GetByName(string name)
        {
            // Like GetByCountryAndName, but matches on the name alone.
            return GetAll().FirstOrDefault(t => name.Equals(t.Name, System.StringComparison.OrdinalIgnoreCase));
        }

        #region alphanumeric filename regex

        /// <summary>
        /// The star quantifier means the whole string must consist only of ASCII letters and
        /// digits.
        /// </summary>
        [GeneratedRegex("^[a-zA-Z0-9]*$")]
        private static partial Regex AlphanumericRegex();

        #endregion

        /// <summary>
        /// Parses the file and compares its stored Name ignoring case. A file that cannot be read
        /// is logged and counts as no match.
        /// </summary>
        private bool HasTemplateName(string fileName, string templateName)
        {
            try
            {
                using (var filestream = File.OpenRead(fileName))
                {
                    var template = filestream.Read();
                    return templateName.Equals(template.Name, System.StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "CRM: Unable to load CRM template {FileName}", fileName);
            }

            return false;
            
        }
        
        public bool Delete(string name)
        {
            bool res = false;
            if (!Directory.Exists(_templatesFolder))
                return res;
            // Every file whose stored name matches is deleted, so all files sharing one name go.
            // The method returns true if at least one file was removed.
            foreach (var file in Directory.EnumerateFiles(_templatesFolder, "*.xml"))
            {
                if (!HasTemplateName(file, name)) continue;
                File.Delete(file);
                res = true;
            }

            return res;
        }

        public void Save(CrmIntegrationTemplate crmTemplate)
        {
            if (!Directory.Exists(_templatesFolder))
                Directory.CreateDirectory(_templatesFolder);
            foreach (var file in Directory.EnumerateFiles(_templatesFolder, "*.xml"))
            {
                // An existing template is overwritten in whichever file already holds its name, so
                // that file keeps its name even if it differs from the template name.
                if (!HasTemplateName(file, crmTemplate.Name)) continue;
                SaveTemplate(crmTemplate, file);
                return;
            }

            // create new file
            var filename = crmTemplate.Name.Replace(" ", "");
            // Example: the name "My Crm" becomes "MyCrm" and is written to MyCrm.xml. The name
            // "My-Crm" keeps its hyphen and is rejected with AlphaNumericNameAllowedException
            // before any file is written.
            if (!AlphanumericRegex().IsMatch(filename))
            {
                throw new AlphaNumericNameAllowedException();
            }
                
            SaveTemplate(crmTemplate, Path.Combine(_templatesFolder, filename + ".xml"));
        }
        
        private static void SaveTemplate(CrmIntegrationTemplate template, string filename)
        {
            // File.Create truncates an existing file, so the template fully replaces the old
            // contents.
            using (var file = File.Create(filename))
                file.Write(template);
        }
    }
}
