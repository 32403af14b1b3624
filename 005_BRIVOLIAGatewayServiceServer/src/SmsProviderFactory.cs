/*
 * Looks up a registered SMS provider service by name, logging an error and returning null when
 * none matches.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _BRIVOLIA.GatewayService.Server
{
    public class SmsProviderFactory : ISmsProviderFactory
    {
        private readonly ILogger<SmsProviderFactory> _logger;
        private readonly Lazy<Dictionary<string, ISmsProviderService>> _providers;

        public SmsProviderFactory(ILogger<SmsProviderFactory> logger, Func<IEnumerable<ISmsProviderService>> providers)
        {
            _logger = logger;
            _providers = new Lazy<Dictionary<string, ISmsProviderService>>(() =>
            {
                // Built once, on the first GetService call; ToDictionary throws if two services
                // share a Name.
                return providers().ToDictionary(service => service.Name);
            });
        }

        public ISmsProviderService GetService(string name)
        {
            // Only the requested name is lowercased, so a service whose Name contains capitals is
            // never found; a null name throws here.
            if (_providers.Value.TryGetValue(name.ToLowerInvariant(), out var service))
                return service;
            _logger.LogError("SMS provider `{Name}` is not supported", name);
            return null;
        }
    }
}
