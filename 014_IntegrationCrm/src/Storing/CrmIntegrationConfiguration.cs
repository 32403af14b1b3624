/*
 * Holds one integration's settings with these defaults: a fresh GUID identifier, empty template
 * names, AlwaysQuery priority, contact lookup on for both external and DID calls, and an empty
 * variable map.
 */
using System;
using System.Collections.Generic;

namespace Integration.Crm.Storing
{
    public class CrmIntegrationConfiguration
    {
        public string Identifier { get; } = Guid.NewGuid().ToString();
        public string TemplateCountry { get; set; } = String.Empty;
        public string TemplateName { get; set; } = String.Empty;
        public PhonebookPriorityOptions PhonebookPriorityOptions { get; set; } = PhonebookPriorityOptions.AlwaysQuery;
        public QueryCrmForContactsOptions QueryCrmForContactsOptions { get; set; } = new QueryCrmForContactsOptions();
        
        public Dictionary<string, string> VariableChoices { get; set; } = new Dictionary<string, string>();

        public CrmIntegrationConfiguration() { }
        /// <summary>
        /// Chains to the parameterless constructor and then replaces the generated identifier;
        /// since the property has no setter, this is the only way to set a chosen id.
        /// </summary>
        public CrmIntegrationConfiguration(string id) : this()
        {
            Identifier = id;
        }
    }

    public class QueryCrmForContactsOptions
    {
        public bool ForExternalCalls { get; set; } = true;
        public bool ForDidCalls { get; set; } = true;
        public List<string> Dids { get; set; } = new List<string>();
    }

    public class CrmIntegrationConfigurationEventArgs : EventArgs
    {
        public CrmIntegrationConfiguration CrmIntegration { get; }
        /// <summary>
        /// The internal constructor keeps the creation of these event arguments inside this
        /// assembly.
        /// </summary>
        internal CrmIntegrationConfigurationEventArgs(CrmIntegrationConfiguration crmIntegration)
        {
            CrmIntegration = crmIntegration;
        }
    }
}
