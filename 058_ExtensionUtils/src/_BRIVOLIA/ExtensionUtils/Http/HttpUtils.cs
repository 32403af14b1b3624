/*
 * Provides a shared connection-lifetime value and an extension that swaps an HTTP client's
 * registered loggers for HttpLogger.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace _BRIVOLIA.ExtensionUtils.Http
{
    public static class HttpUtils
    {

        /// <summary>
        /// This value can used on SocketHttpHandler -> PooledConnectionLifetime property.
        /// When to remove a connection from the pool.
        /// </summary>
        public static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(2);

        /// <summary>
        /// This method can be used when we want to replace all the existing IHttpClientLogger with a minimalistic one.
        /// </summary>
        /// <param name="httpClientBuilder"></param>
        public static void SetMinimalLogger(this IHttpClientBuilder httpClientBuilder)
        {
            // HttpLogger is resolved from the service container, so it must be registered there,
            // or resolving it throws when the client is built.
            httpClientBuilder.RemoveAllLoggers()
                .AddLogger(serviceProvider => serviceProvider.GetRequiredService<HttpLogger>());
        }
    }
}
