using System;
using Microsoft.Exchange.WebServices.Data;

namespace Integration.Exchange.Clients
{
    static class EWSClient
    {
        public static ExchangeService CreateService(string url, string username, string password, ExchangeVersion version, string? email = null)
        {
            var service = new ExchangeService(version);

            if (string.IsNullOrEmpty(username)==false)
            {
                service.Credentials = new WebCredentials(username, password);
                service.UseDefaultCredentials = false;

                if (!string.IsNullOrEmpty(email))
                {
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, email);
                }
            }

            if (string.IsNullOrEmpty(url) == false)
            {
                service.Url = new Uri(url);
            }
            else
            {
                service.AutodiscoverUrl(username, RedirectionUrlValidationCallback);
            }

            return service;
        }

        static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            // The default for the validation callback is to reject the URL.
            var result = false;

            var redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials. 
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }

            return result;
        }
    }
}
