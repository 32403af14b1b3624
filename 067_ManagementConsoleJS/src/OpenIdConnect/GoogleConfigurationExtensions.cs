/*
 * Lets staff sign in to the web console through Google or Microsoft 365, and maps the signed-in
 * identity to a phone extension. Each configuration service subscribes to its repository and
 * rebuilds its authentication scheme at runtime whenever the settings change. It first removes the
 * old scheme and its cached options, then adds them back only if sign-in is configured. The
 * extension methods run after the external sign-in has succeeded. They find an extension that is
 * allowed to use single sign-on and log in through ILoginService with that extension's number.
 * Callers must dispose the services so they stop listening to their repositories.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Authorization;
using System.Runtime.CompilerServices;
using GenericUtilsNet;
using System.Collections;
using _BRIVOLIA.Authorization.Models;
using ExtensionUtils;
using Integration.Google;
using Integration.Microsoft365.Extensions;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Graph.Access.Configuration;

namespace ManagementConsoleJS.OpenIdConnect
{
    public static class GoogleConfigurationExtensions
    {
        /// <summary>
        /// Returns the login task for the first candidate whose Login call does not throw
        /// synchronously, and later candidates are not tried. The enabled check inside
        /// GetLoginCandidates runs when the foreach starts, outside the try, so a "not allowed"
        /// exception from it reaches the caller. When no candidate exists, or every candidate
        /// throws, the method throws "Sign in is not allowed".
        /// </summary>
        public static Task<AuthenticationResult> SignInExtension(
            this ILoginService loginService,
            HttpContext context,
            GoogleOAuthConfiguration configService,
            string email,
            IPhoneSystem phoneSystem,
            CancellationToken cancellationToken)
        {
            foreach (var extension in GetLoginCandidates(configService, email, phoneSystem))
            {
                try
                {
                    return loginService.Login(context, new Login { Username = extension.Number }, cancellationToken: cancellationToken);
                }
                catch
                {
                }
            }

            throw new Exception("Sign in is not allowed");
        }

        /// <summary>
        /// As an iterator, this body runs lazily when the enumeration starts. The using on the
        /// extension list is released when the foreach finishes or is left early by the return in
        /// SignInExtension.
        /// </summary>
        private static IEnumerable<Extension> GetLoginCandidates(GoogleOAuthConfiguration configService, string email, IPhoneSystem phoneSystem)
        {
            if (!configService.IsExtensionSignInEnabled)
            {
                throw new Exception("Sign in is not allowed");
            }

            // The predicate matches the extension's email address against the signed-in email,
            // ignoring case.
            using var extensions = phoneSystem.GetExtensions().GetDisposer(ext => ext.EmailAddress.Equals(email, StringComparison.OrdinalIgnoreCase));

            foreach (var ext in extensions)
            {
                if (!ext.IsGoogleSSOEnabled())
                {
                    continue;
                }

                yield return ext;
            }
        }
    }

    public sealed class GoogleConfigurationService : IDisposable, IGoogleConfigurationService
    {
        public const string SignInScheme = "OpenId-Google";
        public const string AuthorizationClaim = "GoogleAuthorizationClaim";
        public const string AuthenticationScheme = "Google";

        private readonly IAuthenticationSchemeProvider _schemeProvider;
        private readonly IOptionsMonitorCache<GoogleOptions> _optionsCache;

        private readonly OAuthPostConfigureOptions<GoogleOptions, GoogleHandler> _postConfigureOptions;
        private readonly IGoogleConfigurationRepository _repository;
        private readonly ILogger<GoogleConfigurationService> _logger;

        public GoogleConfigurationService(
            ILogger<GoogleConfigurationService> logger,
            IGoogleConfigurationRepository repository,
            IAuthenticationSchemeProvider schemeProvider,
            IOptionsMonitorCache<GoogleOptions> optionsCache,
            OAuthPostConfigureOptions<GoogleOptions, GoogleHandler> postConfigureOptions)
        {
            _logger = logger;
            _repository = repository;
            // The subscription is made before the initial call, so a change raised during
            // construction is not lost. Dispose removes it.
            _repository.OAuthConfigurationChanged += OnConfigurationChanged;
            _postConfigureOptions = postConfigureOptions;
            _schemeProvider = schemeProvider;
            _optionsCache = optionsCache;
            OnConfigChanged(_repository.OAuthConfiguration);
        }

        private void OnConfigurationChanged(object? sender, GoogleOAuthConfiguration e) => OnConfigChanged(e);

        /// <summary>
        /// The old scheme and cached options are always removed first, so turning sign-in off takes
        /// the Google scheme away. Removing the cached options is also needed because TryAdd does
        /// not replace an existing entry.
        /// </summary>
        private void OnConfigChanged(GoogleOAuthConfiguration configuration)
        {
            _schemeProvider.RemoveScheme(AuthenticationScheme);
            _optionsCache.TryRemove(AuthenticationScheme);

            if (configuration.IsSignInConfigured())
            {
                var options = new GoogleOptions()
                {
                    ClientId = configuration.ClientId,
                    ClientSecret = configuration.ClientSecret,
                    CallbackPath = new PathString("/oauth2google"),
                    SignInScheme = SignInScheme,
                    Events = new OAuthEvents()
                    {
                        OnRemoteFailure = context => HandleRemoteFailure(context)
                    }
                };

                _schemeProvider.AddScheme(new AuthenticationScheme(AuthenticationScheme, AuthenticationScheme, typeof(GoogleHandler)));
                // Post-configuration fills in the OAuth defaults the handler depends on, such as
                // the backchannel and the state format. It must run before the options are cached,
                // because the handler reads them from the cache.
                _postConfigureOptions.PostConfigure(AuthenticationScheme, options);
                _optionsCache.TryAdd(AuthenticationScheme, options);
            }
        }

        /// <summary>
        /// Logs the failure and sends the browser to the site root whether or not properties or a
        /// local redirect are present. HandleResponse stops the default error handling.
        /// </summary>
        private Task HandleRemoteFailure(RemoteFailureContext context)
        {
            _logger.LogError(context.Failure, "Google Remote Failure");

            if (context.Properties != null)
            {
                if (context.Properties.RedirectUri?.StartsWith("/", StringComparison.Ordinal) ?? false)
                {
                    context.Response.Redirect("/");
                }
                else
                {
                    context.Response.Redirect("/");
                }
            }
            else
            {
                context.Response.Redirect("/");
            }

            context.HandleResponse();

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _repository.OAuthConfigurationChanged -= OnConfigurationChanged;
        }
    }

    public sealed class MicrosoftOpenIdConfigurationService : IDisposable, IMicrosoftOpenIdConfigurationService
    {
        public const string SignInScheme = "OpenId";
        public const string AuthenticationScheme = "oidc";
        public const string AuthorizationClaim = "MicrosoftAuthorizationClaim";
        public const string CallbackPath = "/oauth2office2";

        private readonly IMicrosoft365ConfigurationRepository _repository;
        private readonly IAuthenticationSchemeProvider _schemeProvider;
        private readonly IOptionsMonitorCache<OpenIdConnectOptions> _optionsCache;
        private readonly OpenIdConnectPostConfigureOptions _postConfigureOptions;
        private readonly ILogger<MicrosoftOpenIdConfigurationService> _logger;
        /// <summary>
        /// Read once in the constructor, so a change of company mode only takes effect in a new
        /// instance.
        /// </summary>
        private readonly bool isMulticompany;

        public bool IsSignInConfigured { get; private set; }

        /// <summary>
        /// Replaced as a whole on every update. In multicompany mode it is a fixed, enabled policy
        /// with no user filter.
        /// </summary>
        public ADUsersSyncConfiguration ExtensionSignIn { get; private set; } = new();

        public MicrosoftOpenIdConfigurationService(
            IMicrosoft365ConfigurationRepository repository,
            ILogger<MicrosoftOpenIdConfigurationService> logger,
            IAuthenticationSchemeProvider schemeProvider,
            IPhoneSystem phoneSystem,
            IOptionsMonitorCache<OpenIdConnectOptions> optionsCache,
            OpenIdConnectPostConfigureOptions postConfigureOptions)
        {
            isMulticompany = phoneSystem.IsMultiCompanyMode();
            _logger = logger;
            _postConfigureOptions = postConfigureOptions;
            _optionsCache = optionsCache;
            _schemeProvider = schemeProvider;
            _repository = repository;
            repository.Updated += Repository_Updated;
            // The subscription comes first, then the current configuration is applied once so the
            // scheme exists from the start.
            UpdateConfiguration(repository.ReadConfig());
        }

        /// <summary>
        /// Allows a token only when the policy is enabled with SSO on. None allows everyone,
        /// ADUsersExcept denies the listed users, and ADUsersOnly allows only the listed users. Any
        /// other sync type returns false. Worked example: with ADUsersOnly and SelectedUsers {"a"},
        /// "a" returns true and "b" returns false. In multicompany mode every token returns true.
        /// </summary>
        public bool IsExtensionAllowed(string token)
        {
            if (ExtensionSignIn.IsEnabled && ExtensionSignIn.EnableSSO)
            {
                switch (ExtensionSignIn.SyncType)
                {
                    case SyncType.SyncAllUsers:
                        return true;
                    case SyncType.SyncAllUsersExceptSelected:
                        return !ExtensionSignIn.SelectedUsers.Contains(token);
                    case SyncType.SyncSelected:
                        return ExtensionSignIn.SelectedUsers.Contains(token);
                }
            }

            return false;
        }

        private void Repository_Updated(object? sender, Microsoft365ConfigurationEventArgs e) => UpdateConfiguration(e.Configuration);

        private void UpdateConfiguration(Microsoft365Configuration configuration)
        {
            var publicConfig = configuration.Public;
            // Checked with the company mode, because what counts as configured depends on it.
            var isSignInConfigured = configuration.IsSignInConfigured(isMulticompany);

            _schemeProvider.RemoveScheme(AuthenticationScheme);
            _optionsCache.TryRemove(AuthenticationScheme);

            if (isSignInConfigured)
            {
                var options = new OpenIdConnectOptions()
                {
                    SignInScheme = SignInScheme,
                    CallbackPath = CallbackPath,
                    ClientId = publicConfig.ApplicationId,
                    Authority = "https://login.microsoftonline.com/" + (isMulticompany ? "common" : configuration.TenantId),
                    Events = new OpenIdConnectEvents()
                    {
                        OnRemoteFailure = context => HandleRemoteFailure(context)
                    }
                };

                _schemeProvider.AddScheme(new AuthenticationScheme(AuthenticationScheme, AuthenticationScheme, typeof(OpenIdConnectHandler)));
                // As with Google, post-configuration must run before the options are cached. It
                // fills in the OpenID Connect metadata and handler defaults.
                _postConfigureOptions.PostConfigure(AuthenticationScheme, options);
                _optionsCache.TryAdd(AuthenticationScheme, options);
            }

            // Set after the scheme has been swapped, so the flag matches what was just registered.
            IsSignInConfigured = isSignInConfigured;

            ExtensionSignIn = !isMulticompany ?
                publicConfig.ADUsers : new ADUsersSyncConfiguration { IsEnabled = true, SyncType = SyncType.SyncAllUsers, EnableSSO = true };
        }

        /// <summary>
        /// Logs the failure and always redirects to the site root. HandleResponse stops the
        /// framework's own error page.
        /// </summary>
        private Task HandleRemoteFailure(RemoteFailureContext context)
        {
            _logger.LogError(context.Failure, "Microsoft 365 Remote Failure");

            if (context.Properties != null)
            {
                if (context.Properties.RedirectUri?.StartsWith("/", StringComparison.Ordinal) ?? false)
                {
                    context.Response.Redirect("/");
                }
                else
                {
                    context.Response.Redirect("/");
                }
            }
            else
            {
                context.Response.Redirect("/");
            }

            context.HandleResponse();

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _repository.Updated -= Repository_Updated;
        }
    }

    public static class MicrosoftOpenIdLoginServiceExtensions
    {
        /// <summary>
        /// Looks up the extension by the Azure AD object id claim, comparing it with the
        /// AZURE_USER_ID property using ordinal string equality. It throws if the claim is missing
        /// or no extension matches.
        /// </summary>
        private static Extension GetExtension(HttpContext context, IPhoneSystem phoneSystem)
        {
            var objectId = context.User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier");
            if (string.IsNullOrEmpty(objectId))
            {
                throw new Exception("User id is not found");
            }

            var user = phoneSystem.GetExtensions().ExtractFirstOrDefault(ext => ext.GetPropertyValue("AZURE_USER_ID") == objectId);

            if (user != null)
            {
                return user;
            }

            throw new Exception("Sign in is not allowed");
        }

        /// <summary>
        /// All four checks must pass: the extension has a UPN, single sign-on is enabled on the
        /// extension, the policy is enabled, and the policy accepts that UPN. The extension is
        /// disposed when this method returns; Login receives only its number.
        /// </summary>
        public static Task<AuthenticationResult> SignInExtension(
            this ILoginService loginService,
            HttpContext context,
            IMicrosoftOpenIdConfigurationService configService,
            IPhoneSystem phoneSystem,
            CancellationToken cancellationToken)
        {
            using var extension = GetExtension(context, phoneSystem);
            var upn = extension.GetPropertyValue("AZURE_UPN");

            if (!string.IsNullOrEmpty(upn) &&
                extension.IsSSOEnabled() &&
                configService.ExtensionSignIn.IsEnabled &&
                configService.ExtensionSignIn.IsUserPrincipalNameEnabled(upn))
            {
                return loginService.Login(context, new Login { Username = extension.Number }, cancellationToken: cancellationToken);
            }

            throw new Exception("Sign in is not allowed");
        }
    }
}
