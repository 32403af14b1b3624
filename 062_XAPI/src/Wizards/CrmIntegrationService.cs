/*
 * Reads, converts, checks and saves the CRM setup of the phone system, and runs a test contact
 * lookup against it. A stored CrmIntegrationConfiguration is turned into an XCrmIntegration for
 * responses by ToXAPI. An incoming model flows the other way through Saved, then ToPhoneSystem,
 * then SaveConfigurationObject. On that path the variable choices are merged into the stored
 * dictionary and checked against the chosen template's parameters before anything is written. The
 * template provider and the configuration repository are the two shared stores. Every path looks
 * up the template by the configuration's TemplateName, so that name links the two.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Models.CrmIntegration;
using XAPI.Services;
using XAPI.Validators;
using _BRIVOLIA.AuditLog;

namespace XAPI.Wizards
{
    /// <summary>
    /// Main service that manipulates with CRM settings
    /// </summary>
    public class CrmIntegrationService
    {
        /// <summary>
        /// Used to read the phonebook-sync property, to open the tenant for phonebook deletes, and
        /// to build the options passed to a test lookup.
        /// </summary>
        private readonly IPhoneSystem phoneSystem;
        private readonly ICrmIntegrationRepository _crmIntegrationRepository;
        private readonly ICrmTemplateProvider _crmTemplateProvider;
        private readonly _BRIVOLIA.AuditLog.IRequestAudit _auditLog;

        /// <summary>
        /// Builds a CRM processor from a template and its option values; only Test uses it.
        /// </summary>
        private readonly CrmProcessorFactoryDelegate _crmProcesssorFactory;

        /// <summary>
        /// Dependencies
        /// </summary>
        public CrmIntegrationService(IPhoneSystem phoneSystem,
           ICrmIntegrationRepository crmIntegrationRepository,
           ICrmTemplateProvider templateProvider,
           _BRIVOLIA.AuditLog.IRequestAudit auditLog,
           CrmProcessorFactoryDelegate crmProcesssorFactory
         )
        {
            this.phoneSystem = phoneSystem;

            _crmIntegrationRepository = crmIntegrationRepository;
            _crmTemplateProvider = templateProvider;
            _auditLog = auditLog;
            _crmProcesssorFactory = crmProcesssorFactory;
        }

        /// <summary>
        /// Retrieves template in a json string format
        /// </summary>
        /// <param name="templateName">Name of the template to retrieve</param>
        /// <returns>
        /// Json string that represent goven template
        /// </returns>
        public string ReadTemplateSource(string templateName)
        {
            // A missing template yields an empty string rather than null or an exception.
            var item = _crmTemplateProvider.GetByName(templateName);

            if (item == null)
                return string.Empty;

            using (var ms = new System.IO.MemoryStream())
            {
                CrmTemplateFuncs.Write(ms, item);
                // The write leaves the stream at its end, so it is rewound to 0 or ReadToEnd would
                // return nothing.
                ms.Position = 0;
                using (var reader = new System.IO.StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns Configuration Object from the CRM configuration repository
        /// </summary>
        /// <returns>CrmIntegrationConfiguration object</returns>
        public CrmIntegrationConfiguration GetSelectedConfig()
        {
            return _crmIntegrationRepository.GetSelected();
        }

        /// <summary>
        /// Gets configuration object and converts it to an XAPI object which is used for the response. 
        /// </summary>
        public XCrmIntegration GetSelected()
        {
            var config = GetSelectedConfig();

            return ToXAPI(config);
        }

        /// <summary>
        /// Converts Configuration object to the XAPI object
        /// </summary>
        /// <param name="crmIntegration">The `CrmIntegrationConfiguration` object to convert.</param>
        /// <returns>The converted `XCrmIntegration` object.</returns>
        public XCrmIntegration ToXAPI(CrmIntegrationConfiguration crmIntegration)
        {
            // Computed up front because both branches return the list of templates.
            var possibleValues = GetPossibleValues();

            // With no stored configuration, a placeholder with Id "0" and the name
            // "CRM.NoneCrmSelected" is returned. That same name, when saved back, clears every
            // configuration.
            if (crmIntegration != null)
            {
                return new XCrmIntegration
                {
                    Name = crmIntegration.TemplateName,
                    Id = crmIntegration.Identifier,
                    EnabledForDidCalls = crmIntegration.QueryCrmForContactsOptions.ForDidCalls,
                    EnabledForExternalCalls = crmIntegration.QueryCrmForContactsOptions.ForExternalCalls,
                    PhonebookSynchronization = phoneSystem.GetProperty<bool>(ParameterDefinitions.CrmPhonebookSync),
                    PhonebookPriorityOptions = crmIntegration.PhonebookPriorityOptions,
                    Country = crmIntegration.TemplateCountry,

                    VariableChoices = crmIntegration.VariableChoices.Select(item => new XCrmChoice
                    {
                        Key = item.Key,
                        Value = item.Value
                    }).ToArray(),
                    PossibleValues = possibleValues.ToArray()
                };
            }

            return new XCrmIntegration
            {
                Id = "0",
                Name = "CRM.NoneCrmSelected",
                PossibleValues = possibleValues.ToArray()
            };
        }

        public static XCrmContact CrmSearchResultToXAPI(CrmSearchResult result) => new()
        {
            FirstName = result.FirstName,
            LastName = result.LastName,
            Email = result.Email,
            ContactUrl = result.ContactUrl,
            CompanyName = result.CompanyName,
            PhotoUrl = result.PhotoUrl,
            ContactType = result.ContactType,
            PhoneBusiness = result.PhoneBusiness,
            PhoneBusiness2 = result.PhoneBusiness2,
            PhoneHome = result.PhoneHome,
            Title = result.Title,
            PhoneMobile = result.PhoneMobile,
            PhoneMobile2 = result.PhoneMobile2,
            PhoneOther = result.PhoneOther,
            FaxBusiness = result.FaxBusiness,
            Department = result.Department,
            Pager = result.Pager,
            ContactRawData = result.ContactRawData
        };

        public List<XCrmSelectableValue> GetPossibleValues()
        {
            // Ids are 1-based positions in name order and are not stored anywhere. Templates "B"
            // and "A" give A=1 and B=2, and adding a template "0" would renumber both.
            var item = _crmTemplateProvider.GetAll().OrderBy(x => x.Name).Select((item, ind) => new XCrmSelectableValue
            {
                Id = ind + 1,
                Name = item.Name
            });

            return item.ToList();
        }

        /// <summary>
        /// Saves the given CRM model to the phone system, and audits the update if successful.
        /// </summary>
        /// <param name="model">The XCrmIntegration model to save and audit.</param>
        /// <returns>True if the model was successfully saved and audited, false otherwise.</returns>
        public bool Saved(ModelStack stack, XCrmIntegration model)
        {
            // This XAPI snapshot of the previous state is only used as the "old" value in the
            // audit entry.
            var old = GetSelected();
            
            var oldModel = _crmIntegrationRepository.GetSelected();

            // The stored configuration is edited only when it belongs to the same template as the
            // model; otherwise a fresh "DEFAULT" one is filled in. If nothing is stored and
            // model.Name is null, the names compare equal (both null), so the ?? fallback supplies
            // the fresh object.
            var currentConfiguration = oldModel?.TemplateName == model.Name
                ? oldModel ?? new CrmIntegrationConfiguration("DEFAULT")
                : new CrmIntegrationConfiguration("DEFAULT");
            
            if (ToPhoneSystem(stack, currentConfiguration, model))
            {
                // Auditing happens only after ToPhoneSystem reports success; a validation failure
                // returns false with no audit entry.
                _auditLog.AuditUpdate(ExtensionUtils.CfgItemType.CrmIntegration, null, old, model);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serialize key-values pairs from VariableType.TextArea to Dictionary<string, object>
        /// </summary>
        /// <param name="varChoises"> Dictionary that contains varChoises to serialize </param>
        /// <param name="template"> the template with which the varChoises was saved </param>
        /// <returns></returns>
        public static Dictionary<string, object> SerializeVarChoisesToObjectValue(Dictionary<string, string> varChoises, CrmIntegrationTemplate template)
        {
            var result = new Dictionary<string, object>();
            foreach (var item in varChoises)
            {
                var templateType = template.Parameters.FirstOrDefault(p => p.Name == item.Key);
                // Only TextArea parameters whose text parses as a boolean become bool: "true" or
                // "True" gives true, while "abc" or any non-TextArea value stays a string. Keys
                // with no matching template parameter are copied as strings.
                if (templateType != null && templateType.Type == Integration.Crm.Engine.ParameterType.TextArea && bool.TryParse(item.Value, out bool b))
                {
                    result[item.Key] = b;
                }
                else
                {
                    result[item.Key] = item.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Transfers varChoises to Dictionary<string, string>
        /// </summary>
        /// <param name="varChoises"></param>
        /// <returns>Serialized varChoises</returns>
        private static Dictionary<string, string> SerializeChoises(XCrmChoice[] varChoises)
        {
            var serialized = new Dictionary<string, string>();

            foreach (var item in varChoises)
            {
                // With duplicate keys the last entry wins, and a null value becomes "".
                serialized[item.Key] = item.Value?.ToString() ?? "";
            }
            return serialized;
        }

        /// <summary>
        /// Updates varChoises with key-values from the request
        /// </summary>
        /// <param name="varChoises">varChoises from request</param>
        /// <param name="dest">phoneSystem varChoises</param>
        /// <param name="tmpParams">current template parameters</param>
        /// <param name="newCrm">if true removes outdated parameters from VariableChoices</param>
        /// <returns>updated varChoises</returns>
        private static Dictionary<string, string> ChoisesToPhoneSystem(XCrmChoice[] varChoises, CrmIntegrationConfiguration dest, ProtocolParameter[] tmpParams, bool newCrm)
        {
            // This is the same dictionary instance as dest.VariableChoices, so the edits below
            // land on dest directly.
            Dictionary<string, string> destVarChoises = dest.VariableChoices;
            Dictionary<string, string> req = SerializeChoises(varChoises);

            // newCrm is true when the request names a different template than the stored one, and
            // in that case the stored "RefreshToken" entry is dropped.
            if (newCrm)
            {
                destVarChoises.Remove("RefreshToken");  // removes outdated parameters from VariableChoices
            }
            foreach (KeyValuePair<string, string> item in req)
            {
                // Keys already stored are always overwritten. New keys are added only when the
                // template declares a parameter of that name, and any other key is silently
                // ignored.
                if (destVarChoises.ContainsKey(item.Key))
                {
                    destVarChoises[item.Key] = item.Value;
                }
                else if (tmpParams.ToList().Find(val => val.Name == item.Key) != null)
                {
                    destVarChoises.TryAdd(item.Key, item.Value);
                }
            }
            return destVarChoises;
        }

        /// <summary>
        /// Updates phone system according to the model
        /// </summary>
        /// <param name="stack">model stack</param>
        /// <param name="dest">phoneSystem configuration</param>
        /// <param name="model"></param>
        /// <returns></returns>
        public bool ToPhoneSystem(ModelStack stack, CrmIntegrationConfiguration dest, XCrmIntegration model)
        {
            var template = _crmTemplateProvider.GetByName(model.Name);
            // An unknown template name is recorded as an error but does not stop the method. Only
            // the validation failure below returns false.
            if (template == null && model.Name != "CRM.NoneCrmSelected")
            {
                stack.AddModelError(model.Name, "WARNINGS.XAPI.NOT_FOUND");
            }

            if (model.VariableChoices != null)
            {
                if (template == null)
                {
                    stack.AddModelError(model.Name, "WARNINGS.XAPI.NOT_FOUND");
                }
                else
                {
                    // The fourth argument tells the merge whether the template is changing, which
                    // decides whether the old refresh token is removed.
                    var choises = ChoisesToPhoneSystem(model.VariableChoices, dest, template.Parameters, model.Name != dest.TemplateName);  // updated  VariableChoices
                    if (!ValidateVarables(choises, template.Parameters, stack))
                    {
                        return false;
                    }
                    dest.VariableChoices = choises;
                }
            }

            // Each nullable field is applied only when present, so a model carrying just one value
            // updates only that value; SetOauth relies on this.
            if (model.Name != null)
            {
                dest.TemplateName = model.Name;
            }

            if (model.EnabledForDidCalls != null)
            {
                var enableForDidCalls = model.EnabledForDidCalls.GetValueOrDefault();
                dest.QueryCrmForContactsOptions.ForDidCalls = enableForDidCalls;
            }

            if (model.EnabledForExternalCalls != null)
            {
                var enableForExternalCalls = model.EnabledForExternalCalls.GetValueOrDefault();
                dest.QueryCrmForContactsOptions.ForExternalCalls = enableForExternalCalls;
            }

            if (model.PhonebookPriorityOptions != null)
            {
                var phonebookPriorityOptions = model.PhonebookPriorityOptions.GetValueOrDefault();
                dest.PhonebookPriorityOptions = phonebookPriorityOptions;
            }

            if (model.Country != null)
            {
                dest.TemplateCountry = model.Country;
            }

            // A model named "CRM.NoneCrmSelected" reaches this call and removes all stored
            // configurations instead of saving.
            SaveConfigurationObject(dest);
            return true;
        }

        /// <summary>
        /// Validates variables in given configuration object
        /// </summary>
        private static bool ValidateVarables(Dictionary<string, string> x, ProtocolParameter[] templateParams, ModelStack stack)
        {
            var valid = true;
            // Every template parameter is checked even after a failure, so the stack collects all
            // bad parameter names, not only the first. A parameter with no value is passed to its
            // validator as null.
            Array.ForEach(templateParams, param =>
            {
                var paramName = param.Name;
                x.TryGetValue(paramName, out string value);
                switch (param.Validation?.ToLowerInvariant())
                {
                    case "":
                    case null: break;
                    case "ip_address": if (!GenericUtilsNet.GenericValidators.IsValidIP(value)) { stack.Next(param.Name); valid = false; }; break;
                    // Accepts values from 0 through 65535.
                    case "port": if (!GenericUtilsNet.GenericValidators.IsValidRange(value, 0, 65535)) { stack.Next(param.Name); valid = false; }; break;
                    case "subnet_mask": if (!GenericUtilsNet.GenericValidators.IsValidSubnetMask(value)) { stack.Next(param.Name); valid = false; }; break;
                    case "email": if (!GenericUtilsNet.GenericValidators.IsValidEmail(value)) { stack.Next(param.Name); valid = false; }; break;
                    case "mac_address": if (!GenericUtilsNet.GenericValidators.IsValidMAC(value)) { stack.Next(param.Name); valid = false; }; break;
                    // A validation name not listed above always fails the parameter.
                    default: stack.Next(param.Name); valid = false; break;
                }
            });
            return valid;
        }

        /// <summary>
        /// Saves configuration object in storage
        /// </summary>
        /// <param name="conf">CrmIntegrationConfiguration</param>
        public void SaveConfigurationObject(CrmIntegrationConfiguration conf)
        {
            if (conf.TemplateName == "CRM.NoneCrmSelected")
            {
                // The list is materialised first so removing items does not alter the collection
                // being enumerated.
                foreach (CrmIntegrationConfiguration item in _crmIntegrationRepository.GetAll().ToList())
                {
                    _crmIntegrationRepository.Remove(item);
                }
            }
            else
            {
                _crmIntegrationRepository.Save(conf);
            }
        }

        /// <summary>
        /// Deletes configuration and template by name
        /// </summary>
        /// <param name="name">template name to remove</param>
        /// <returns></returns>
        public bool DeleteCrm(string name)
        {
            var selected = _crmIntegrationRepository.GetSelected();
            // The selected configuration is removed only when it uses the template being deleted;
            // other configurations are left untouched.
            if (selected != null && name == selected.TemplateName)
            {
                _crmIntegrationRepository.Remove(selected);
            }

            var delete = _crmTemplateProvider.Delete(name);
            // The audit entry is written only when the template delete succeeds, even if the
            // configuration was already removed above.
            if (delete)
            {
                _auditLog.AuditDelete(ExtensionUtils.CfgItemType.CrmIntegration, name);
            }

            return delete;
        }

        /// <summary>
        /// Deletes phonebook crm entries
        /// </summary>
        public void DeleteCrmContacts()
        {
            using (var tenant = phoneSystem.GetTenant())
            {
                // Only entries for which IsCrmEntry is true are deleted; other phonebook contacts
                // stay. All of this happens inside the tenant scope opened above.
                var crmContacts = tenant.GetPhoneBookEntries().Where(e => e.IsCrmEntry());

                foreach (var entry in crmContacts)
                {
                    entry.Delete();
                }

                _auditLog.AuditAction(_BRIVOLIA.AuditLog.AuditActionType.Delete, ExtensionUtils.CfgItemType.PhonebookTenant, "CRM");
            }
        }

        /// <summary>
        /// Selects new template and updates configuration
        /// </summary>
        /// <param name="template">template to select</param>
        public void SelectNewTemplate(CrmIntegrationTemplate template)
        {
            var selected = _crmIntegrationRepository.GetSelected();
            // Existing choices are kept only when the same template is re-selected. Any other
            // template starts from a fresh "DEFAULT" configuration before it is synced.
            if (selected == null || selected.TemplateName != template.Name)
            {
                selected = new CrmIntegrationConfiguration("DEFAULT");
            }

            CrmTemplateFuncsSync.SyncConfigurationWithTemplate(selected, template);
            _crmIntegrationRepository.Save(selected);
        }

        public async Task<XCrmTestResult> Test(string num, ModelStack stack, CancellationToken cancellationToken)
        {
            var cfg = _crmIntegrationRepository.GetSelected();

            if (cfg == null)
            {
                stack.AddModelError("WARNINGS.XAPI.NOT_FOUND");
                return null;
            }

            var tmp = _crmTemplateProvider.GetByName(cfg.TemplateName);
            
            if (tmp == null)
            {
                stack.AddModelError("WARNINGS.XAPI.NOT_FOUND");
                return null;
            }

            // The stored string choices go through SerializeVarChoisesToObjectValue, so TextArea
            // flags reach the processor as booleans.
            var optionsStorage = new OptionsStorage(phoneSystem, SerializeVarChoisesToObjectValue(cfg.VariableChoices, tmp));
            var processor = _crmProcesssorFactory(tmp, optionsStorage);
            var debugger = new LoggingCrmDebugger();
            // The debugger must be attached before the lookup so that the log and any caught
            // exception from the call are recorded.
            processor.AttachDebugger(debugger);
            var crmResult = await processor.GetContactInfo(num, InteractionTypes.Popup, cancellationToken);

            return new XCrmTestResult
            {
                Log = debugger.ToString(),
                IsError = debugger.Exception != null,
                Message = debugger.Exception?.Message ?? string.Empty,

                SearchResult = [.. crmResult.Select(CrmSearchResultToXAPI)]
            };
        }

        public (string key, string value) GetOauthValueByKey(string key, ModelStack stack)
        {
            var cfg = _crmIntegrationRepository.GetSelected();
            if (cfg != null)
            {
                // A key that is not stored returns (key, null) with no error. Only a missing
                // configuration adds an error.
                cfg.VariableChoices.TryGetValue(key, out string value);
                return (key, value);
            }
            else
            {
                stack.AddModelError("WARNINGS.XAPI.INVALID");
                return (null, null);
            }
        }

        public HttpStatusCode SetOauth(string key, string value)
        {
            var cfg = _crmIntegrationRepository.GetSelected();
            if (cfg != null)
            {
                // Reuses the full save path with a model carrying one choice and the stored
                // template name. Because the names match, the refresh token is kept, and the other
                // settings stay as they are since their fields are null. Errors added to this
                // throwaway ModelStack are discarded, and a key that is neither stored nor a
                // template parameter is dropped while OK is still returned.
                if (ToPhoneSystem(new ModelStack(), cfg, new XCrmIntegration()
                {
                    Name = cfg.TemplateName,
                    Id = cfg.Identifier,
                    VariableChoices = [new XCrmChoice()
                    {
                        Key = key,
                        Value = value
                    }]
                }))
                {
                    return HttpStatusCode.OK;
                }
            }
            return HttpStatusCode.BadRequest;
        }
    }
}
