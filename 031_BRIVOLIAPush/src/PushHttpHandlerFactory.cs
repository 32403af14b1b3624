/*
 * Hands out one HTTP handler for all APNs sends. APNs wants long-lived HTTP/2 connections that
 * carry many requests, so the handler is made once and kept (more connections are opened when
 * one has no free stream); clients built on it must not dispose it. Its pooled connections are
 * renewed every HttpUtils.PooledConnectionLifetime, so a changed address of the service is seen.
 */
using System.Net.Http;
using _BRIVOLIA.ExtensionUtils.Http;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Push
{
    public class PushHttpHandlerFactory
    {
        readonly object _sync = new object();
        HttpMessageHandler _handler;

        /// <summary>The shared handler, made on the first call.</summary>
        public HttpMessageHandler GetHttpHandler(IPhoneSystem phoneSystem)
        {
            lock (_sync)
            {
                return _handler ??= new SocketsHttpHandler
                {
                    PooledConnectionLifetime = HttpUtils.PooledConnectionLifetime,
                    EnableMultipleHttp2Connections = true
                };
            }
        }
    }
}
