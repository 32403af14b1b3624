/*
 * Manages a reCAPTCHA Enterprise site key for the phone system's public address and scores sign-in
 * tokens against it. Enabling reuses a score-type web key whose allowed domains include that
 * address, or creates one, then saves the key id in the configuration; disabling clears the saved
 * id. Validation checks token validity, action, hostname and risk score in turn, and runs at most
 * ten assessments at once. All calls share one lazily built client, which is rebuilt whenever the
 * credential manager returns a different credential.
 */
namespace Integration.Google.Workspace
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ExtensionUtils;
    using global::Google.Api.Gax.ResourceNames;
    using global::Google.Apis.Auth.OAuth2;
    using global::Google.Cloud.RecaptchaEnterprise.V1;
    using Microsoft.Extensions.Logging;
    using SOLLAVEX.Configuration;
    using static global::Google.Cloud.RecaptchaEnterprise.V1.WebKeySettings.Types;

    internal sealed class RecaptchaService : IRecaptchaService, IDisposable
    {
        private readonly IGoogleCredentialsManager credentialManager;
        private readonly IGoogleConfigurationRepository configurationRepository;
        private readonly IPhoneSystem phoneSystem;
        private readonly ILogger<RecaptchaService> logger;
        /// <summary>
        /// Only keys of this integration type are reused, and new keys are created with it.
        /// </summary>
        private const IntegrationType ExpectedIntegrationType = IntegrationType.Score;

        /// <summary>
        /// Caps concurrent assessments at MaxParallelOperations; further callers wait
        /// asynchronously for a free slot.
        /// </summary>
        private readonly SemaphoreSlim assesmentLock =
            new(MaxParallelOperations);

        /// <summary>
        /// Guards credential and _client so that concurrent callers never build two clients at
        /// once.
        /// </summary>
        private readonly object locker = new();
        private const int MaxParallelOperations = 10;
        private GoogleCredential credential;
        private RecaptchaEnterpriseServiceClient _client;

        public RecaptchaService(
            IGoogleCredentialsManager credentialManager,
            IGoogleConfigurationRepository configurationRepository,
            IPhoneSystem phoneSystem,
            ILogger<RecaptchaService> logger)
        {
            this.credentialManager = credentialManager;
            this.configurationRepository = configurationRepository;
            this.phoneSystem = phoneSystem;
            this.logger = logger;
        }

        public async Task EnableRecaptchaAsync()
        {
            // Unlike ValidateAsync, enabling without credentials throws instead of silently
            // succeeding.
            var client = GetClient() ?? throw new Exception("Google Integration was not configured");
            var configuration = configurationRepository.Configuration;
            var project = new ProjectName(configuration.ProjectId);
            var domain = phoneSystem.GetParameter<string>(GenericUtilsNet.ParameterDefinitions.PbxPublicIp);
            // Looking up an existing key first keeps repeated enables from creating a new key for
            // the same domain each time.
            var key = await FindExistingKey(client, project, domain);

            key ??= await client.CreateKeyAsync(new CreateKeyRequest
            {
                ParentAsProjectName = project,
                Key = new Key
                {
                    DisplayName = "from pbx",
                    WebSettings = new WebKeySettings
                    {
                        AllowedDomains = { domain },
                        IntegrationType = ExpectedIntegrationType
                    }
                }
            });

            // Only the id is stored, which is the last segment of the resource name; for example,
            // "projects/p/keys/abc" gives "abc".
            configuration.RecaptchaConfiguration.SiteKey = key.KeyName.KeyId;
            configurationRepository.SaveConfiguration(configuration);
        }

        private static async Task<Key> FindExistingKey(
            RecaptchaEnterpriseServiceClient client,
            ProjectName project,
            string domain)
        {
            // Walks every key in the project across all pages and returns the first match, or null
            // when none matches.
            var keys = client.ListKeysAsync(new ListKeysRequest { ParentAsProjectName = project });
            await using var enumerator = keys.GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                var key = enumerator.Current;
                if (key.WebSettings != null
                    && key.WebSettings.AllowedDomains.Contains(domain)
                    && key.WebSettings.IntegrationType == ExpectedIntegrationType)
                    return key;
            }

            return null;
        }

        /// <summary>
        /// Only the site key is cleared; the project id and the rest of the configuration are saved
        /// unchanged.
        /// </summary>
        public void DisableRecaptcha()
        {
            var configuration = configurationRepository.Configuration;
            configuration.RecaptchaConfiguration.SiteKey = null;
            configurationRepository.SaveConfiguration(configuration);
        }

        public async Task<CaptchaStatus> ValidateAsync(
            string token,
            string expectedAction,
            CancellationToken cancellationToken)
        {
            // With no credentials, or with reCAPTCHA not enabled, every token is reported Valid
            // and no remote call is made.
            var client = GetClient();
            if (client == null)
                return CaptchaStatus.Valid;
            
            var configuration = configurationRepository.Configuration;
            if (!configuration.RecaptchaConfiguration.IsEnabled)
                return CaptchaStatus.Valid;

            // The wait happens before the try block, so a cancelled wait throws to the caller
            // instead of returning CheckError. It also means Release runs only after a slot was
            // actually taken.
            await assesmentLock.WaitAsync(cancellationToken);

            try
            {
                var assessment = await client.CreateAssessmentAsync(new CreateAssessmentRequest
                {
                    Assessment = new Assessment
                    {
                        Event = new Event
                        {
                            SiteKey = configuration.RecaptchaConfiguration.SiteKey,
                            Token = token,
                            ExpectedAction = expectedAction
                        }
                    },
                    ParentAsProjectName = new ProjectName(configuration.ProjectId)
                }, cancellationToken);

                // The checks run in order, and the first failure returns Invalid. A rejected
                // token, a different action, a different hostname and a low score are each logged
                // with their own message.
                if (!assessment.TokenProperties.Valid)
                {
                    logger.LogWarning(
                        "reCAPTCHA failed because the token was: `{Value}`",
                        assessment.TokenProperties.InvalidReason);
                    return CaptchaStatus.Invalid;
                }

                if (assessment.TokenProperties.Action != expectedAction)
                {
                    logger.LogTrace(
                        "The action attribute in reCAPTCHA tag `{Value}` does not match",
                        assessment.TokenProperties.Action);
                    return CaptchaStatus.Invalid;
                }

                // The hostname must equal the public-address parameter exactly, as a string, which
                // is the same value used as the key's allowed domain.
                if (phoneSystem.GetParameter<string>(GenericUtilsNet.ParameterDefinitions.PbxPublicIp) !=
                    assessment.TokenProperties.Hostname)
                {
                    logger.LogWarning(
                        "The token's hostname `{Value}` does not match the PBX hostname",
                        assessment.TokenProperties.Hostname);
                    return CaptchaStatus.Invalid;
                }


                // The score runs from 0.0 to 1.0 and is scaled to compare with an integer
                // percentage. For example, with a threshold of 80, a score of 0.3 gives 30 and is
                // rejected, while 0.9 gives 90 and passes.
                if (assessment.RiskAnalysis.Score * 100 <
                    phoneSystem.GetParameter<int>(GenericUtilsNet.ParameterDefinitions.CaptchaRiskScore))
                {
                    logger.LogTrace("The reCAPTCHA score is: `{Value}`", assessment.RiskAnalysis.Score);
                    foreach (var reason in assessment.RiskAnalysis.Reasons)
                        logger.LogTrace("Reason - `{Value}`", reason);
                    return CaptchaStatus.Invalid;
                }

                logger.LogTrace(
                    "ReCAPTCHA passed with a score of {Score}",
                    assessment.RiskAnalysis.Score);
                return CaptchaStatus.Valid;
            }
            catch (Exception ex)
            {
                logger.LogTrace("Error checking captcha: {Error}", ex.Message);
                return CaptchaStatus.CheckError;
            }
            finally
            {
                assesmentLock.Release();
            }
        }

        /// <summary>
        /// Returns null when no credential is available. Otherwise it fetches the credential for
        /// the service's default scopes and returns the cached client, building it first if none
        /// exists or if the credential differs from the one it was built with.
        /// </summary>
        private RecaptchaEnterpriseServiceClient GetClient()
        {
            lock (locker)
            {
                if (!credentialManager.HasCredential())
                {
                    logger.LogWarning(
                        "Try to enable google reCAPTCHA while it isn't initialized");
                    return null;
                }

                var cred = credentialManager.GetCredential(RecaptchaEnterpriseServiceClient.DefaultScopes.ToArray());
                if (_client == null || credential != cred)
                {
                    credential = cred;
                    _client = new RecaptchaEnterpriseServiceClientBuilder
                    {
                        GoogleCredential = credential
                    }.Build();
                }

                return _client;
            }
        }

        /// <summary>
        /// Only the semaphore is disposed here; the cached client is not.
        /// </summary>
        public void Dispose() => assesmentLock.Dispose();
    }
}
