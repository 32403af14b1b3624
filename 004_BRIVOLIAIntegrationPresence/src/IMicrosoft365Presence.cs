/*
 * Declares the Microsoft 365 connection contract: authorizing with a sign-in code, revoking that
 * authorization, supplying access tokens and building a Graph client, with an Updated event for
 * listeners.
 */
using Graph.Access;
using Azure.Core;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Integration.Microsoft365;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace _BRIVOLIA.Integration.Presence
{
    public interface IMicrosoft365Presence
    {
        event EventHandler Updated;
        Task<AuthenticationResult> Authorize(string authorizationCode, CancellationToken cancellationToken);

        Task Deauthorize(CancellationToken cancellationToken);
        /// <summary>
        /// Returns an Azure.Core AccessToken as a ValueTask, so a token already at hand needs no
        /// task allocation.
        /// </summary>
        ValueTask<AccessToken> GetTokenAsync(CancellationToken token);

        GraphServiceClient CreateClient();
    }
}
