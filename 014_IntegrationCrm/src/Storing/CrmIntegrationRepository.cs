/*
 * Stores each integration configuration as one phone-system parameter, named with the CRMINT_
 * prefix plus the upper-cased id, whose value is a single-line XML document. Save, Find, Remove
 * and GetAll all follow that naming rule, while ToXml and FromXml convert between the object and
 * its XML. The constructor subscribes to phone-system change notifications and Dispose
 * unsubscribes. Parameter changes that carry the prefix are parsed and raised again as Updated or
 * Deleted, together with the configuration they hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace Integration.Crm.Storing
{
    class CrmIntegrationRepository : ICrmIntegrationRepository, IDisposable
    {
        public event EventHandler<CrmIntegrationConfigurationEventArgs> Updated;
        public event EventHandler<CrmIntegrationConfigurationEventArgs> Deleted;

        /// <summary>
        /// Parameter names starting with this prefix are the only ones the notification filter and
        /// GetAll treat as integration configurations.
        /// </summary>
        const string ParamPrefix = "CRMINT_";
        const string XmlNode = "CrmIntegration";
        const string XmlIdAttr = "Id";
        const string XmlTemplateCountryAttr = "TemplateCountry";
        const string XmlTemplateNameAttr = "TemplateName";
        const string XmlPhonebookPriorityOptionsAttr = "PhonebookPriorityOptions";
        const string XmlVariablesNode = "Variables";
        const string XmlVariableNode = "Variable";
        const string XmlVariableName = "Name";
        const string XmlVariableValue = "Value";
        const string XmlContactOptionsNode = "ContactOptions";
        const string XmlForExternalCallsAttr = "ExternalCalls";
        const string XmlForDidCallsAttr = "DidCalls";
        const string XmlDidsNode = "Dids";
        const string XmlDidNode = "Did";

        private readonly IPhoneSystem _phoneSystem;
        private readonly ICrmTemplateProvider _crmTemplateProvider;

        public CrmIntegrationRepository(ICrmTemplateProvider crmTemplateProvider, IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
            // These subscriptions keep this repository reachable from the phone system until
            // Dispose removes them.
            _phoneSystem.Updated += PhoneSystem_Updated;
            _phoneSystem.Deleted += PhoneSystem_Deleted;
            _crmTemplateProvider = crmTemplateProvider;
        }

        public void Dispose()
        {
            _phoneSystem.Updated -= PhoneSystem_Updated;
            _phoneSystem.Deleted -= PhoneSystem_Deleted;
        }

        /// <summary>
        /// Filters notifications down to parameters with the prefix; any other entity or parameter
        /// yields null, so no event is raised.
        /// </summary>
        private static CrmIntegrationConfiguration ParseNotificationEvent(NotificationEventArgs e)
        {
            if (e.EntityName != "PARAMETER") return null;

            var p = (Parameter) e.ConfObject;
            if (!p.Name.StartsWith(ParamPrefix, StringComparison.Ordinal)) return null;
            return FromXml(p.Value);
        }

        private void PhoneSystem_Deleted(object sender, NotificationEventArgs e)
        {
            var ci = ParseNotificationEvent(e);
            if (ci != null)
                Deleted?.Invoke(this, new CrmIntegrationConfigurationEventArgs(ci));
        }

        private void PhoneSystem_Updated(object sender, NotificationEventArgs e)
        {
            var ci = ParseNotificationEvent(e);
            if (ci != null)
                Updated?.Invoke(this, new CrmIntegrationConfigurationEventArgs(ci));
        }

        /// <summary>
        /// Writes the root attributes, then the Variables and ContactOptions children, with no
        /// indentation. A null variable value would make the XAttribute constructor throw, so every
        /// choice needs a non-null value.
        /// </summary>
        public static string ToXml(CrmIntegrationConfiguration crmIntegration)
        {
            var xDoc = new XDocument();
            var xRoot = new XElement(XmlNode);
            xDoc.Add(xRoot);
            xRoot.Add(new XAttribute(XmlIdAttr, crmIntegration.Identifier));
            xRoot.Add(new XAttribute(XmlTemplateCountryAttr, crmIntegration.TemplateCountry));
            xRoot.Add(new XAttribute(XmlTemplateNameAttr, crmIntegration.TemplateName));
            // The enum is stored as its integer value, which FromXml reads back with int.Parse.
            xRoot.Add(new XAttribute(XmlPhonebookPriorityOptionsAttr, (int)crmIntegration.PhonebookPriorityOptions));
            xRoot.Add(ToXmlVariables(crmIntegration));
            xRoot.Add(ToXmlContactOptions(crmIntegration));

            return xDoc.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement ToXmlVariables(CrmIntegrationConfiguration crmIntegration)
        {
            var rootVariables = new XElement(XmlVariablesNode);
            foreach (var variableChoice in crmIntegration.VariableChoices)
            {
                var entry = new XElement(XmlVariableNode);
                entry.Add(new XAttribute(XmlVariableName, variableChoice.Key));
                entry.Add(new XAttribute(XmlVariableValue, variableChoice.Value));
                rootVariables.Add(entry);
            }
            return rootVariables;
        }

        private static XElement ToXmlContactOptions(CrmIntegrationConfiguration crmIntegration)
        {
            var queryOptions = crmIntegration.QueryCrmForContactsOptions;
            var contactOptions = new XElement(XmlContactOptionsNode);
            contactOptions.Add(new XAttribute(XmlForExternalCallsAttr, queryOptions.ForExternalCalls.ToString()));
            // bool.ToString writes True or False, which bool.Parse reads back regardless of case.
            contactOptions.Add(new XAttribute(XmlForDidCallsAttr, queryOptions.ForDidCalls.ToString()));

            var contactOptionsDids = new XElement(XmlDidsNode);
            foreach (var did in queryOptions.Dids)
            {
                var didXml = new XElement(XmlDidNode)
                {
                    Value = did
                };
                contactOptionsDids.Add(didXml);
            }
            contactOptions.Add(contactOptionsDids);
            return contactOptions;
        }

        /// <summary>
        /// Malformed XML is caught and treated like a missing root. The result is then a default
        /// configuration with a fresh random identifier and no variables, never null.
        /// </summary>
        private static CrmIntegrationConfiguration FromXml(string xml)
        {
            XElement xRoot;
            try
            {
                xRoot = SafeXDocument.Parse(xml).Root;
            }
            catch 
            {
                xRoot = null;
            }
            
            if (xRoot != null)
            {
                var result = new CrmIntegrationConfiguration(xRoot.GetAttribute(XmlIdAttr))
                {
                    TemplateCountry = xRoot.GetAttribute(XmlTemplateCountryAttr),
                    TemplateName = xRoot.GetAttribute(XmlTemplateNameAttr),
                    PhonebookPriorityOptions = (PhonebookPriorityOptions) int.Parse(xRoot.GetAttribute(XmlPhonebookPriorityOptionsAttr)),
                    VariableChoices = FromXmlVariables(xRoot)
                };
                // Contact options are filled into the object created above; when the element is
                // absent, the defaults of QueryCrmForContactsOptions stay.
                FromXmlContactOptions(xRoot, ref result);
                return result;
            }
            return new CrmIntegrationConfiguration();
        }

        private static Dictionary<string, string> FromXmlVariables(XElement root)
        {
            var result = new Dictionary<string, string>();
            var vars = root.SelectNodes(XmlVariablesNode, XmlVariableNode);
            if (vars != null)
            {
                foreach (var xele in vars)
                {
                    // Dictionary.Add throws if the same variable name appears twice in the XML.
                    result.Add(xele.GetAttribute(XmlVariableName), xele.GetAttribute(XmlVariableValue));
                }
            }
            return result;
        }

        private static void FromXmlContactOptions(XElement root, ref CrmIntegrationConfiguration crmIntegration)
        {
            var contactOptions = root.SelectSingleNode(XmlContactOptionsNode);
            if (contactOptions == null) return;

            var queryOptions = crmIntegration.QueryCrmForContactsOptions;
            queryOptions.ForExternalCalls = bool.Parse(contactOptions.GetAttribute(XmlForExternalCallsAttr));
            queryOptions.ForDidCalls = bool.Parse(contactOptions.GetAttribute(XmlForDidCallsAttr));
            var dids = contactOptions.SelectNodes(XmlDidsNode, XmlDidNode);
            if (dids != null)
                queryOptions.Dids.AddRange(dids.Select(x => x.Value));
        }

        /// <summary>
        /// Returns the configuration stored under DEFAULT only while its template can still be
        /// loaded; otherwise it returns null, just as when nothing is stored.
        /// </summary>
        public CrmIntegrationConfiguration GetSelected()
        {
            var option = Find("DEFAULT");
            if (option == null) return null;

            var currentTemplate = _crmTemplateProvider.GetByName(option.TemplateName);

            return currentTemplate == null ? null : option;
        }

        private static string FormatName(string id)
        {
            // Upper-casing makes ids case-insensitive: Find("default") and Find("DEFAULT") both
            // read CRMINT_DEFAULT.
            return ParamPrefix + id.ToUpperInvariant();
        }

        public CrmIntegrationConfiguration Find(string id)
        {
            // A missing or empty parameter yields null rather than a default configuration.
            var param = _phoneSystem.GetParameterValue(FormatName(id));
            if (!string.IsNullOrEmpty(param))
                return FromXml(param);

            return null;
        }

        public bool Remove(CrmIntegrationConfiguration crmIntegration)
        {
            return Remove(crmIntegration.Identifier);
        }

        public bool Remove(string id)
        {
            return _phoneSystem.DeleteParameter(FormatName(id), null);
        }

        public void Save(CrmIntegrationConfiguration crmIntegration)
        {
            // Overwrites the whole stored XML, so every field of the object is written, not only
            // the changed ones.
            _phoneSystem.SetParameter(FormatName(crmIntegration.Identifier), ToXml(crmIntegration));
        }

        /// <summary>
        /// Runs lazily, so nothing is read until the caller enumerates. Parameter values are copied
        /// into an array and each becomes a configuration, including a default one for any value
        /// that fails to parse.
        /// </summary>
        public IEnumerable<CrmIntegrationConfiguration> GetAll()
        {
            using var result = _phoneSystem.GetParameters().GetDisposer(x => x.Name.StartsWith(ParamPrefix, StringComparison.Ordinal));
            var arr = result.Select(p => p.Value).ToArray();

            foreach (var val in arr)
                yield return FromXml(val);
        }
    }
}
