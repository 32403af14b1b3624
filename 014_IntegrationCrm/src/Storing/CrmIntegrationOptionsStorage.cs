/*
 * Presents one integration configuration's variable choices as a name-value store and reads
 * phone-system matching options for the lookup engine. Values change only in memory until Save
 * writes the whole configuration through the repository.
 */
using Integration.Crm.Engine;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace Integration.Crm.Storing
{
    class CrmIntegrationOptionsStorage : IOptionsStorage
    {
        internal class PhoneSystemPbxOptions : IPbxOptions
        {
            private readonly IPhoneSystem phoneSystem;

            public PhoneSystemPbxOptions(IPhoneSystem phoneSystem)
            {
                this.phoneSystem = phoneSystem;
            }

            public int MaxCompareLength
            {
                get
                {
                    // Parses the phonebook minimum-match parameter on every read, so changes take
                    // effect without a rebuild; a non-numeric value makes int.Parse throw.
                    return int.Parse(phoneSystem.GetRequiredParameterValue(ParameterDefinitions.PhonebookMinMatch.Name));
                }
            }
        }

        private readonly CrmIntegrationConfiguration _crmIntegration;
        private readonly IPhoneSystem _phoneSystem;
        private readonly ICrmIntegrationRepository _repository;
        private readonly PhoneSystemPbxOptions _pbxOptions;

        public CrmIntegrationOptionsStorage(CrmIntegrationConfiguration crmIntegration,IPhoneSystem phoneSystem, ICrmIntegrationRepository repository)
        {
            _crmIntegration = crmIntegration;
            _phoneSystem = phoneSystem;
            _repository = repository;
            _pbxOptions = new PhoneSystemPbxOptions(_phoneSystem);
        }
        public void SetValue(string name, string value)
        {
            // Adds or overwrites the choice in the shared configuration object; nothing is
            // persisted here.
            _crmIntegration.VariableChoices[name] = value;
        }

        public string GetValue(string name, string defaultValue = null)
        {
            // Returns defaultValue only when the name is absent; a stored empty string is returned
            // as it is.
            if (_crmIntegration.VariableChoices.TryGetValue(name, out var value))
                return value;

            return defaultValue;
        }

        public void Save()
        {
            _repository.Save(_crmIntegration);
        }

        public IPbxOptions PbxOptions => _pbxOptions;

    }

}
