/*
 * Finds the phone or gateway template that fits a device. One way scores the vendor and model a
 * device reports against every phone template. The other checks the templates of an extension's
 * provisioned devices against a registration's user agent. The user-agent search prefers an exact
 * user-agent match, then a model match, then a vendor-only match, and returns null rather than
 * throwing when nothing fits or an error occurs. The registrar search tries the extension named by
 * the HD_LOGGEDIN_TO property before the extension itself, and gateway lookups go straight to the
 * injected FXS template source.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace ConfigurationManagementModel.Phones
{
    /// <summary>Class for getting formal names and other information from phone templates</summary>
    internal class CfgTemplateInfoProvider : ICfgTemplateInfoProvider
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IPhoneTemplates _phoneTemplates;
        private readonly ILogger<CfgTemplateInfoProvider> _logger;
        private readonly IFxsTemplates _fxsTemplates;

        public CfgTemplateInfoProvider(IPhoneSystem phoneSystem, IPhoneTemplates phoneTemplates, ILogger<CfgTemplateInfoProvider> logger, IFxsTemplates fxsTemplates)
        {
            _phoneSystem = phoneSystem;
            _phoneTemplates = phoneTemplates;
            _logger = logger;
            _fxsTemplates = fxsTemplates;
        }

        /// <summary>
        /// Returns null at once when both inputs are empty. Otherwise the inputs, each template's
        /// user agent and its display name are compared in lower case, and hyphens are removed from
        /// the display name, so "Acme-Phone T4" is compared as "acmephone t4".
        /// </summary>
        public PhoneTemplate GetTemplateInfoByUserAgent(string model, string vendor)
        {
            if (string.IsNullOrEmpty(model) && string.IsNullOrEmpty(vendor))
            {
                _logger.LogWarning($"{nameof(GetTemplateInfoByUserAgent)} called, but model and vendor are null or empty", Array.Empty<object>());
                return null;
            }
            try
            {
                PhoneTemplate vendorMatch = null; //matched by vendor
                PhoneTemplate modelMatch = null; //matched by vendor and with model contained inside user agent
                PhoneTemplate exactMatch = null; //matched by vendor and with model exactly match the user agent
                PhoneTemplate result = null; //returned result
                // An empty vendor is only logged; the search still runs with an empty vendor
                // string.
                if (string.IsNullOrEmpty(vendor))
                {
                    _logger.LogWarning($"Model without vendor: {{Value}}", new object[]
                    {
              model
                    });
                }
                //all to lower case
                vendor = (vendor ?? "").ToLowerInvariant();
                model = (model ?? "").ToLowerInvariant();
                //match by exact vendor name or vendor model
                foreach (PhoneTemplate phones in _phoneTemplates.Phones)
                {
                    // Templates without a user agent are never candidates.
                    if (phones.UserAgent != null)
                    {
                        string userAgentLower = phones.UserAgent.ToLowerInvariant();
                        string displayNameLower = phones.GetDisplayName().ToLowerInvariant().Replace("-", string.Empty);
                        //exact vendor name
                        if (displayNameLower.Equals(vendor))
                        {
                            // Exact display-name matches are only the last resort: they are used
                            // only if no model or exact match is found.
                            vendorMatch = phones;
                        }
                        //vendor contained
                        if (displayNameLower.Contains(vendor))
                        {
                            //exact match of model
                            if (model.Equals(userAgentLower))
                            {
                                exactMatch = phones;
                                vendorMatch = null;
                                // An exact user-agent match is final, so the loop stops and no
                                // later template can replace it.
                                break;
                            }
                            //Check exact substring of model
                            string substModel = (vendor.Length == 0 ? displayNameLower : displayNameLower.Replace(vendor, string.Empty)).Trim();
                            // The empty-remainder check matters because every string contains the
                            // empty string. Without it, a template whose display name is just the
                            // vendor would count as a model match.
                            if (model.Contains(userAgentLower) || (!string.IsNullOrEmpty(substModel) && model.Contains(substModel)))
                            {
                                // Later model matches overwrite earlier ones, so the last matching
                                // template in enumeration order is kept.
                                modelMatch = phones;
                                vendorMatch = null;
                            }
                        }
                    }
                }
                //First, check exact match by usr agent
                if (exactMatch != null)
                {
                    result = exactMatch;
                }
                else if (modelMatch != null) //Then by model
                {
                    result = modelMatch;
                }
                else if (vendorMatch != null) //Then just by vendor
                {
                    result = vendorMatch;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any exception is logged by message only and turned into a null result.
                _logger.LogError($"{nameof(GetTemplateInfoByUserAgent)}: {{Message}}", new object[]
                {
          ex.Message
                });
                return null;
            }
        }

        /// <summary>
        /// hdExtension is set only when HD_LOGGEDIN_TO names a number that resolves to an
        /// Extension. Its devices are tried first, and the given extension is used only when that
        /// yields no template.
        /// </summary>
        public PhoneTemplate GetTemplateInfoByRegistrar(RegistrarRecordEx registrar, Extension ext, out Extension hdExtension)
        {
            PhoneTemplate template = null;
            hdExtension = null;
            string propertyValue = ext.GetPropertyValue("HD_LOGGEDIN_TO");
            if (!string.IsNullOrEmpty(propertyValue))
            {
                hdExtension = _phoneSystem.GetDNByNumber(propertyValue) as Extension;
                if (hdExtension != null)
                    template = DoGetTemplateInfoByRegistrar(hdExtension, registrar.UserAgent);
            }
            // Also reached when the property is set but yields no template, so the caller still
            // gets the extension's own match.
            if (template == null)
                template = DoGetTemplateInfoByRegistrar(ext, registrar.UserAgent);
            return template;
        }

        /// <summary>
        /// Walks the extension's devices in order and returns the first device template whose model
        /// mapping fits the user agent. It returns null when no device fits.
        /// </summary>
        private PhoneTemplate DoGetTemplateInfoByRegistrar(Extension ext, string userAgent)
        {
            foreach (PhoneDevice phoneDevice in ext.PhoneDevices)
            {
                PhoneTemplate phoneTemplate = _phoneTemplates.GetPhoneTemplateOfDevice(phoneDevice);
                if (phoneTemplate != null)
                {
                    foreach (KeyValuePair<string, string> keyValuePair in phoneTemplate.ModelMapping)
                    {
                        // The key test is an ordinal, case-sensitive substring check on the user
                        // agent. The mapped value must equal the device's ProvisioningFilename2,
                        // so a template counts only for the model file the device was provisioned
                        // with.
                        if (userAgent.Contains(keyValuePair.Key) && keyValuePair.Value.Equals(phoneDevice.ProvisioningFilename2))
                            return phoneTemplate;
                    }
                    // A device whose template has no fitting mapping is logged and the loop moves
                    // on to the next device.
                    _logger.LogInformation($"Cannot find template for device MAC={{Mac}}, template={{Filename}}, user agent {{User}} of extension {{Extension}}", new object[]
                    {
             phoneDevice.MAC,
             phoneDevice.TemplateFilename,
             userAgent,
             ext.Number
                    });
                }
                else
                {
                    _logger.LogInformation($"Cannot find template for device MAC={{Mac}}, template={{Filename}} of extension {{Extension}}", new object[]
                    {
             phoneDevice.MAC,
             phoneDevice.TemplateFilename,
             ext.Number
                    });
                }
            }
            return null;
        }

        /// <summary>
        /// Passes straight through to the FXS templates; modelId is whatever that search sets.
        /// </summary>
        public FxsTemplate SearchFxsByUserAgent(string userAgent, out string modelId) => _fxsTemplates.SearchFxsByUserAgent(userAgent, out modelId);
    }
}
