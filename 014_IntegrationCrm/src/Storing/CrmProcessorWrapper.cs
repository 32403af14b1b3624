/*
 * Keeps a lookup processor current for one integration id. It loads the stored configuration and
 * its template at construction, and again whenever the repository reports a change for that id. It
 * then rebuilds the processor, or derives one that keeps authentication when the refresh token is
 * unchanged. When the configuration or template can no longer be found, it disposes itself, which
 * removes it from its owner through the callback.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Integration.Crm.Engine;

namespace Integration.Crm.Storing
{
    public class CrmProcessorWrapper : ICrmProcessorWrapper, IDisposable
    {
        /// <summary>
        /// The lock is static, so the initialization of every wrapper is serialized, not only calls
        /// for the same id.
        /// </summary>
        static readonly object initProcessorLock = new object();

        private readonly string _identifier;
        private readonly ILogger<CrmProcessorWrapper> logger;
        private readonly ICrmTemplateProvider _templateRepository;
        private readonly Action<string> _onDispose;
        private readonly Func<CrmIntegrationTemplate, IOptionsStorage, ICrmProcessor> _crmProcessorFactory;
        private readonly Func<CrmIntegrationConfiguration, IOptionsStorage> _crmOptionsFactory;
        private readonly ICrmIntegrationRepository _repository;

        public CrmProcessorWrapper(ILogger<CrmProcessorWrapper> logger, ICrmTemplateProvider templateRepository, 
            ICrmIntegrationRepository repository, string identifier, Action<string> onDispose, 
            Func<CrmIntegrationTemplate, IOptionsStorage, ICrmProcessor> crmProcessorFactory, 
            Func<CrmIntegrationConfiguration, IOptionsStorage> crmOptionsFactory)
        {
            _repository = repository;
            _crmOptionsFactory = crmOptionsFactory;
            _crmProcessorFactory = crmProcessorFactory;
            _identifier = identifier;
            _onDispose = onDispose;
            this.logger = logger;
            _templateRepository = templateRepository;
            // The first load runs before the subscriptions; if no usable configuration is found,
            // Dispose is already called from within the constructor.
            InitProcessor(identifier);
            _repository.Deleted += IntegrationChanged;
            _repository.Updated += IntegrationChanged;
        }

        void IntegrationChanged(object sender, CrmIntegrationConfigurationEventArgs e)
        {
            // Updates and deletions both trigger a fresh read from the repository. A deleted
            // configuration is then seen as missing there, which leads to Dispose.
            if(e.CrmIntegration.Identifier == _identifier)
                InitProcessor(e.CrmIntegration.Identifier);
        }

        /// <summary>
        /// Called after Configuration has been replaced, so it compares the old configuration with
        /// the new one. It returns true only when the template name is unchanged, the template has
        /// a RefreshToken parameter, and the first such parameter has an equal value in both. For
        /// example, old and new both holding the token abc gives true.
        /// </summary>
        bool IsSameRefreshToken(CrmIntegrationConfiguration oldConfiguration)
        {
            if (Template != null && 
                Configuration != null && 
                oldConfiguration.TemplateName == Template.Name)
            {
                var refreshTokenParams = Template.Parameters.Where(p => p.Type == ParameterType.OAuth);
                if (refreshTokenParams.Any())
                {
                    var val = refreshTokenParams.First().Name;
                    return oldConfiguration.VariableChoices.TryGetValue(val, out var oldValue) 
                        && oldValue == Configuration.VariableChoices[val];
                }
            }

            return false;
        }

        private void InitProcessor(string id)
        {
            lock (initProcessorLock)
            {
                var crmIntegration = _repository.Find(id);

                CrmIntegrationTemplate? crmIntegrationTemplate = null;
                if (crmIntegration != null)
                {
                    crmIntegrationTemplate = LoadProtocolDefinition(crmIntegration);
                    if (crmIntegrationTemplate == null)
                        logger.LogWarning("CRM: Template file {TemplateName} wasn't found for CRM configuration, CRM disabled", crmIntegration.TemplateName);
                }

                if (crmIntegration != null && crmIntegrationTemplate != null)
                {
                    // The old configuration must be captured before the properties are replaced,
                    // because IsSameRefreshToken reads the new ones.
                    var oldConfiguration = Configuration;
                    Configuration = crmIntegration;
                    Template = crmIntegrationTemplate;

                    var crmOptions = _crmOptionsFactory(Configuration);

                    if (Processor != null && oldConfiguration != null && IsSameRefreshToken(oldConfiguration))
                    {
                        Processor = Processor.CreateKeepingAuth(Template, crmOptions);
                    }
                    else
                        Processor = _crmProcessorFactory(Template, crmOptions);
                }
                else
                    Dispose();
            }
        }

        public void Dispose()
        {
            Processor = null;
            _repository.Deleted -= IntegrationChanged;
            _repository.Updated -= IntegrationChanged;
            // Lets the owner drop this wrapper so that a later request builds a new one.
            _onDispose?.Invoke(_identifier);

            // Do not dispose processor, because currently executing calls could use these after this object is disposed
        }

        private CrmIntegrationTemplate? LoadProtocolDefinition(CrmIntegrationConfiguration crmIntegration)
        {
            return _templateRepository.GetByName(crmIntegration.TemplateName);
        }

        public ICrmProcessor? Processor { get; private set; }
        public CrmIntegrationConfiguration? Configuration { get; private set; }
        public CrmIntegrationTemplate? Template { get; private set; }
    }
}
