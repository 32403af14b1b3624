/*
 * Holds the CRM processor factory, HTTP client factory and dependency container behind the static
 * Instance that components such as CRMLookupComponent read. It hands out the default CRM
 * processor, new HTTP clients and a new child lifetime scope for each call.
 */
using Autofac;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using System.Net.Http;

namespace CallFlow.CFD
{
    public sealed class CfdModule
    {
        ICrmProcessorFactory crmProcessorFactory;
        IHttpClientFactory httpClientFactory;
        ILifetimeScope container;

        public CfdModule(ICrmProcessorFactory processorFactory, IHttpClientFactory clientFactory, ILifetimeScope lifetimeScope)
        {
            crmProcessorFactory = processorFactory;
            httpClientFactory = clientFactory;
            container = lifetimeScope;
        }

        public static CfdModule Instance { get; set; }

        internal ICrmProcessor CrmProcessor
        {
            get
            {
                // Read through the factory on every access rather than cached, so a change to the
                // factory's default is picked up.
                return crmProcessorFactory.Default.Processor;
            }
        }

        internal HttpClient GetClient()
        {
            return httpClientFactory.CreateClient();
        }

        public CfdAppScope CreateScope(ICallflow callflow, ICall myCall, string logHeader)
        {
            return new CfdAppScope(container.BeginLifetimeScope(), callflow, myCall, logHeader);
        }
    }
}
