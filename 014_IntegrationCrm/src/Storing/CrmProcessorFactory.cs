/*
 * Caches one processor wrapper per integration id and builds a wrapper through the injected
 * delegate the first time an id is requested.
 */
using System;
using System.Collections.Concurrent;
using Integration.Crm.Engine;

namespace Integration.Crm.Storing
{
    class CrmProcessorFactory : IDisposable, ICrmProcessorFactory
    {
        private readonly CrmProcessorWrapperFactory _crmProcessorWrapperFactory;
        private readonly ConcurrentDictionary<string, ICrmProcessorWrapper> _wrappers;

        public CrmProcessorFactory(CrmProcessorWrapperFactory crmProcessorWrapperFactory)
        {
            _crmProcessorWrapperFactory = crmProcessorWrapperFactory;
            _wrappers = new ConcurrentDictionary<string, ICrmProcessorWrapper>();
        }

        public ICrmProcessorWrapper Get(CrmIntegrationConfiguration crmIntegration)
        {
            return Get(crmIntegration.Identifier);
        }

        public ICrmProcessorWrapper Get(string crmIntegrationId)
        {
            // The removal callback lets a wrapper drop itself from the cache when it disposes, so
            // the next Get builds a fresh one. Under contention, GetOrAdd may call the factory
            // more than once but keeps only one result.
            var wrapper = _wrappers.GetOrAdd(crmIntegrationId, id => _crmProcessorWrapperFactory(id, i =>
            {
                _wrappers.TryRemove(i, out _);
            }));
            // a wrapper disposed while it was built (no usable configuration) was not in the cache yet when it asked to be dropped
            if (wrapper.Processor == null)
                _wrappers.TryRemove(KeyValuePair.Create(crmIntegrationId, wrapper));
            return wrapper;
        }

        public void Dispose()
        {
            foreach (var wrap in _wrappers.Values)
            {
                (wrap as IDisposable)?.Dispose();
            }
        }

        public ICrmProcessorWrapper Default => Get("DEFAULT");
    }
}
