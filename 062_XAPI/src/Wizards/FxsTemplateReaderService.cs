/*
 * Turns an analog gateway device template into its API description. The description covers
 * supported models, network and provisioning options, template variables with their choices, time
 * zones and languages. The template file's text is read from disk only when the caller asks for
 * it, from either the custom or the standard templates folder.
 */
using System;
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using System.Text.Json;
using XAPI.Models;
using ExtensionUtils;
using System.IO;
using ConfigurationManagementModel;
using XAPI.Validators;

namespace XAPI.Wizards
{
    public class FxsTemplateReaderService
    {
        private readonly IPhoneSystem phoneSystem;

        /// <summary>
        /// Initializes the instance of <see cref="FxsTemplateReaderService"/>.
        /// </summary>
        /// <param name="phoneSystem">The PBX configuration.</param>
        public FxsTemplateReaderService(IPhoneSystem phoneSystem)
        {
            this.phoneSystem = phoneSystem;
        }

        /// <summary>
        /// The template file name serves as the Id. CanBeSBC compares each model's display name,
        /// not its user agent, against the SBC-capable list. Missing net configs, time zones and
        /// language maps become empty arrays, and only the keys of the time zone and language maps
        /// are exposed.
        /// </summary>
        public XFxsTemplate ToXAPI(FxsTemplate phoneTemplate, bool readContents)
        {

            XFxsTemplate result = new XFxsTemplate()
            {
                Id = phoneTemplate.TemplateFilename,
                Content = readContents ? GetTemplateContent(phoneTemplate.TemplateFilename, phoneTemplate.IsCustom) : null,
                IsCustom = phoneTemplate.IsCustom,
                DeviceType = phoneTemplate.DeviceType,
                TemplateType = phoneTemplate.ProviderType,
                Brand = phoneTemplate.GetBrandName(),
                URL = phoneTemplate.URL,
                Models = phoneTemplate.ModelMap.Select(entry => new XFxsModel()
                {
                    UserAgent = entry.Key,
                    DisplayName = entry.Value,
                    CanBeSBC = phoneTemplate.SbcCapableModels.Contains(entry.Value)
                }).ToArray(),
                NumberOfExtensions = phoneTemplate.NumberOfExtensions,
                AllowedNetConfigs = phoneTemplate.AllowedNetConfigs ?? Array.Empty<string>(),
                AllowSSLProvisioning = phoneTemplate.AllowSSLProvisioning,
                RpsEnabled = phoneTemplate.RpsEnabled,
                TimeZones = phoneTemplate.TimeZones?.Keys.ToArray() ?? Array.Empty<string>(),
                Variables = phoneTemplate.Variables.Select((variable) =>
                    new XFxsVariable()
                    {
                        Name = variable.Name,
                        Title = variable.Title,
                        ValidationType = variable.Validation,
                        Choices = variable.Choices.Select((choice) => new XFxsVariableChoice()
                        {
                            Name = choice.Name,
                            DisplayName = choice.DisplayName
                        }).ToArray()
                    }).ToArray(),
                Languages = phoneTemplate.LangNameToVars?.Keys.ToArray() ?? Array.Empty<string>()
            };

            return result;

        }

        /// <summary>
        /// The path is the custom or standard templates folder, then an "fxs" subfolder, then the
        /// file name. File.ReadAllText throws when the file is absent, and that exception reaches
        /// the caller of ToXAPI.
        /// </summary>
        private string GetTemplateContent(string fileName, bool customTemplate)
        {
            return File.ReadAllText(
                Path.Combine(customTemplate
                               ? CustomProperties.GetCustomTemplatesFolder(phoneSystem)
                               : CustomProperties.GetTemplatesFolder(phoneSystem), "fxs", fileName));
        }
    }

}
