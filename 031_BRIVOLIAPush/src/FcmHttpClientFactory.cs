/*
 * HTTP clients of the FirebaseApp that sends FCM pushes. When the parameter FCM_PUSH_URL is set
 * (scheme, host and port, e.g. "http://127.0.0.1:8080"), requests that the library addresses to
 * the FCM service go to that address instead, with path and query kept.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Http;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Push
{
    class FcmHttpClientFactory : HttpClientFactory
    {
        readonly IPhoneSystem _phoneSystem;

        public FcmHttpClientFactory(IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
        }

        protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
        {
            var handler = base.CreateHandler(args);
            var pushUrl = _phoneSystem.GetParameterValue("FCM_PUSH_URL");
            return pushUrl == null ? handler : new Redirect(new Uri(pushUrl)) { InnerHandler = handler };
        }

        class Redirect : DelegatingHandler
        {
            readonly Uri _target;

            public Redirect(Uri target)
            {
                _target = target;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = _target.Scheme, Host = _target.Host, Port = _target.Port }.Uri;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
