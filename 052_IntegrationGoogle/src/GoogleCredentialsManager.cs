/*
 * Hands out service-account credentials built from a JSON key kept in a phone system parameter.
 * The key is reread on every call, and the base credential is rebuilt whenever the key text
 * changes. Credentials scoped to a user and scope set are cached per key, and the cache is cleared
 * when the base credential is rebuilt. One lock guards the stored key, the base credential and the
 * cache.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using IHttpClientFactory = Google.Apis.Http.IHttpClientFactory;
using System;
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace Integration.Google;

internal sealed class GoogleCredentialsManager : IGoogleCredentialsManager
{
    private IHttpClientFactory httpClientFactory;
    private IPhoneSystem phoneSystem;
    private const string KeyParam = "GOOGLE_SERVICEACCOUNT_KEY";


    public GoogleCredentialsManager(IHttpClientFactory httpClientFactory, IPhoneSystem ps)
    {
        this.httpClientFactory = httpClientFactory;
        this.phoneSystem = ps;
        this._sync = new object();
        this._scopedCredentials = new Dictionary<string, GoogleCredential>();
    }

    private readonly object _sync;
    private string? _storedKey;
    private GoogleCredential? _storedCredential;
    private Dictionary<string, GoogleCredential> _scopedCredentials;

    public bool HasCredential()
    {
        return !string.IsNullOrEmpty(phoneSystem.GetParameterValue(KeyParam));
    }
    public GoogleCredential GetCredential(string userId, string[] scopes)
    {
        lock (_sync)
        {
            var json = phoneSystem.GetRequiredParameterValue(KeyParam);

            // When the key text differs from the last one, the cache is replaced so no credential
            // from an old key is returned.
            if (!json.Equals(_storedKey) || _storedCredential == null)
            {
                _storedCredential = GoogleCredential.FromJson(json).CreateWithHttpClientFactory(httpClientFactory);
                _scopedCredentials = new Dictionary<string, GoogleCredential>();
                _storedKey = json;
            }

            // This check runs after the base credential is built, so a changed key is still taken
            // up even when the call then throws.
            if (scopes.Length == 0)
            {
                throw new Exception("Please specify scopes");
            }

            GoogleCredential? scopedCredential;

            // The cache key joins the user and the scopes: user "a@x" with scopes ["s1","s2"]
            // gives "a@xs1,s2". Scope order matters, so ["s2","s1"] makes a separate entry.
            var key = userId + string.Join(",", scopes);

            if (!_scopedCredentials.TryGetValue(key, out scopedCredential))
            {
                scopedCredential = _storedCredential.CreateScoped(scopes);

                // With an empty user the credential acts as the service account itself, not on
                // behalf of a user.
                if (!string.IsNullOrEmpty(userId))
                    scopedCredential = scopedCredential.CreateWithUser(userId);

                _scopedCredentials[key] = scopedCredential;
            }
            return scopedCredential;
        }
    }

    /// <summary>
    /// Only writes the parameter; the next GetCredential call sees the changed text and rebuilds
    /// the credential.
    /// </summary>
    public void SetKey(string keyAsjson)
    {
        phoneSystem.SetParameter(KeyParam, keyAsjson);
    }
}

public static class GoogleCredentialsManagerExtensions
{
    /// <summary>
    /// Passes an empty user, so the result is not tied to any user.
    /// </summary>
    public static GoogleCredential GetCredential(this IGoogleCredentialsManager googleCredentialsManager, params string[] scopes)
    {
        return googleCredentialsManager.GetCredential(string.Empty, scopes);
    }
}
