/*
 * Serves admin-only OData actions that read, patch and test the Microsoft 365 integration settings
 * of the phone system. Get and Patch move data between the stored phone-system model and the XAPI
 * model through paired ToXAPI and ToPhoneSystem mappers. Patch relies on each pair round-tripping,
 * because it compares the stored model with the converted one to decide whether to write and
 * audit. The presence, subscription, directory and user actions hand the work to injected services
 * and turn their exceptions into response codes or status fields. The repository, phone system,
 * integration service, audit log and converters come in through the constructor; the remaining
 * services are injected per action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.ExtensionUtils;
using Graph.Access;
using Graph.Access.Configuration;
using Integration.Microsoft365.Notifications;
using Integration.Microsoft365.Storing;
using Integration.Microsoft365.Synchronization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Models.Microsoft365;
using XAPI.Serialization;
using XAPI.Services;
using XAPI.Services.Microsoft365;
using XAPI.Wizards;
using _BRIVOLIA.Integration.Presence;

namespace XAPI
{
    /// <summary>
    /// IgnoreApi hides every action here from API explorer output, and the Authorize policy applies
    /// to all actions, so each one needs the "X.Admin" policy.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class Microsoft365IntegrationController : ODataController
    {
        /// <summary>
        /// Receives the long-lived dependencies once and keeps them in the fields at the end of the
        /// class; per-action services arrive through [FromServices] parameters instead.
        /// </summary>
        public Microsoft365IntegrationController(
            IMicrosoft365ConfigurationRepository _configurationRepository,
            IPhoneSystem _phoneSystem,
            IMicrosoft365IntegrationService _office365IntegrationService,
            IRequestAudit _auditLog,
            IModelConverter<ADUsersSyncConfiguration, XADUsersSyncConfiguration> _usersADSyncConverter,
            IModelConverter<UsersSyncConfiguration, XUsersSyncConfiguration> _usersSyncConverter
        )
        {
            configurationRepository = _configurationRepository;
            phoneSystem = _phoneSystem;
            office365IntegrationService = _office365IntegrationService;
            auditLog = _auditLog;
            usersADSyncConverter = _usersADSyncConverter;
            usersSyncConverter = _usersSyncConverter;
        }

        /// <summary>
        /// Always answers 200; whether the test succeeded is shown only by IsSubscriptionAvailable
        /// and ExceptionMessage in the body.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> TestSubscription([FromServices] IMicrosoft365SubscriptionManager subscriptionManager)
        {
            // The notification URI is read before the test runs, so it is returned even when the
            // test throws.
            var result = new XMicrosoft365SubscriptionTestResult()
            {
                Fqdn = subscriptionManager.GetNotificationsUri("")
            };
            try
            {
                // CancellationToken.None means the test runs to the end even if the client drops
                // the request.
                await subscriptionManager.TestSubscriptionAsync(CancellationToken.None);
                result.IsSubscriptionAvailable = true;
            }
            catch (System.Exception ex)
            {
                // Any exception type is caught, so a failed test becomes data in the result, never
                // an error response.
                result.ExceptionMessage = ex.Message;
            }

            return Ok(result);
        }

        /// <summary>
        /// EnableQuery lets OData query options shape the returned object.
        /// </summary>
        [EnableQuery]
        public IActionResult Get()
        {
            var config = configurationRepository.ReadConfig();
            // Unlike Patch, Get fills TenantId from the stored config.
            return Ok(ToXAPI(config.Public, config.TenantId));
        }

        /// <summary>
        /// The access token is bound from the OData body and is required. Any failure during
        /// authorization becomes a 400 carrying the exception message; success is 204.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AuthorizePresence([FromODataBody, Required] string accessToken, [FromServices]IMicrosoft365Presence microsoft365Presence, CancellationToken cancellationToken)
        {
            try
            {
                await microsoft365Presence.Authorize(accessToken, cancellationToken);
            }
            catch (Exception error)
            {
                return BadRequest(error.Message);
            }

            return NoContent();
        }

        /// <summary>
        /// Checks presence access by requesting a token. A failure is reported through Problem,
        /// which defaults to a 500 problem-details response rather than the 400 used by authorize
        /// and deauthorize.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> TestPresence([FromServices]IMicrosoft365Presence microsoft365Presence, CancellationToken cancellationToken)
        {
            try
            {
                await microsoft365Presence.GetTokenAsync(cancellationToken);
            }
            catch (Exception error)
            {
                return Problem(error.Message);
            }

            return NoContent();
        }

        /// <summary>
        /// Follows the same pattern as AuthorizePresence: any exception becomes a 400 with its
        /// message, and success is 204.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> DeauthorizePresence([FromServices]IMicrosoft365Presence microsoft365Presence, CancellationToken cancellationToken)
        {
            try
            {
                await microsoft365Presence.Deauthorize(cancellationToken);
            }
            catch (Exception error)
            {
                return BadRequest(error.Message);
            }

            return NoContent();
        }

        /// <summary>
        /// Applies a partial update to the public configuration, validates it, and writes and
        /// audits only when the mapped result differs from what is stored.
        /// </summary>
        [HttpPost]
        public IActionResult Patch([FromBody, Required] Delta<XMicrosoft365Integration> delta)
        {
            var config = configurationRepository.ReadConfig();
            // oldXapi and newXapi are built as separate objects, so the delta touches only newXapi
            // and oldXapi keeps the before state for the audit entry.
            var oldXapi = ToXAPI(config.Public, string.Empty);
            var newXapi = ToXAPI(config.Public, string.Empty);
            // TenantId starts empty, and ToPhoneSystem never copies it, so a TenantId in the delta
            // has no effect on what is stored.
            delta.Patch(newXapi);
            // Validation runs on the patched model before conversion, so an invalid delta returns
            // 400 with ModelState and nothing is written.
            if (!TryValidateModel(newXapi))
            {
                return BadRequest(ModelState);
            }

            var phoneSystemModel = ToPhoneSystem(newXapi);

            // Equality is checked on the phone-system model, not on the XAPI objects. Any field
            // that a ToXAPI/ToPhoneSystem pair does not carry both ways would count as a change
            // here.
            var isChanged = !config.Public.Equals(phoneSystemModel);

            // The stored object is replaced and NotifyCache is called on every valid patch,
            // whether or not anything changed.
            config.Public = phoneSystemModel;
            configurationRepository.NotifyCache();
            // For example, a patch that sets ApplicationId to its current value writes nothing and
            // adds no audit entry; only NotifyConfig runs.
            if (isChanged)
            {
                configurationRepository.WriteConfig(config);
                auditLog.AuditUpdate(AuditGenericType.Microsoft365, "Microsoft365", oldXapi, newXapi);
            }
            else
            {
                configurationRepository.NotifyConfig();
            }

            return NoContent();
        }

        /// <summary>
        /// Returns the bare token string for the calling user, as produced by the provisioning
        /// service.
        /// </summary>
        [HttpGet]
        public Task<string> GetMicrosoftAccessToken([FromServices] IIntegrationProvisionService integrationProvision, CancellationToken cancellationToken)
        {
            return integrationProvision.GetMicrosoftAccessToken(User, cancellationToken);
        }

        /// <summary>
        /// Builds a status object with the application id, the provision URL and at most one error
        /// message from three checks, where the last failing check wins.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetMicrosoft365Directory([FromServices] IIntegrationProvisionService integrationProvision, [FromServices] IMicrosoft365AccessTokenManager tokenManager, CancellationToken cancellationToken)
        {
            var applicationId = configurationRepository.ReadFreshConfig().Public.ApplicationId;

            var pbxStatus = phoneSystem.GetMicrosoft365Status();
            var pbxStatusForExtension = phoneSystem.GetMicrosoft365ExtStatus();
            // The extension status replaces the overall status only when the overall one is OK.
            // For example, overall OK with the extension failing reports the extension's error,
            // while a failing overall status is kept whatever the extension reports.
            if (pbxStatus.IsOk && !pbxStatusForExtension.IsOk)
            {
                pbxStatus = pbxStatusForExtension;
            }
            // The provision URL is built from the caller's Microsoft access token, a flag that is
            // true when the SharePoint path setting is not blank, and the application id read
            // above.
            var provisionUrl = integrationProvision.GetMicrosoftProvisionURL(
                await integrationProvision.GetMicrosoftAccessToken(User, cancellationToken),
                !string.IsNullOrWhiteSpace(_BRIVOLIA.Filesystem.LocationSettings.Read(phoneSystem).SharePointPath),
                applicationId
            );

            // The roles check runs last, and any exception it throws overrides the status chosen
            // above with its own message.
            try
            {
                await tokenManager.GetRolesAsync(cancellationToken);
            }
            catch (Exception error)
            {
                pbxStatus = new Microsoft365ExceptionStatus(error.Message);
            }

            // Only ExceptionMsg is taken from the chosen status; IsOk itself is not returned.
            return Ok(new XMicrosoft365Status()
            {
                ApplicationId = applicationId,
                ProvisionUrl = provisionUrl,
                ExceptionMessage = pbxStatus.ExceptionMsg
            });
        }

        /// <summary>
        /// Returns one page of directory users plus the token for the next page, as produced by the
        /// integration service.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GetM365Users([FromODataBody, Required] XUsersRequestOptions options, CancellationToken cancellationToken)
        {
            const string graphUsersUrl = "https://graph.microsoft.com/v1.0/users";
            // A null or empty token asks for the first page. Any other token must begin with the
            // Graph users URL, compared ordinally and case-sensitively, so the value passed on to
            // GetUsersAsync can only be a Graph users paging link; other tokens get 400 with a
            // message key.
            if (!string.IsNullOrEmpty(options.NextPageToken) && !options.NextPageToken.StartsWith(graphUsersUrl, StringComparison.Ordinal))
            {
                return BadRequest("WARNINGS.XAPI.INVALID");
            }

            var (users, nextPageToken) = await office365IntegrationService.GetUsersAsync(options.NextPageToken, options.Count, options.Search, options.TypeOfUser, cancellationToken);

            return Ok(new XExternalAccountsPage
            {
                NextPageToken = nextPageToken,
                Users = users
            });
        }

        [HttpPost]
        public async Task<IActionResult> GetUsersByPrincipalNames([FromODataBody, Required] IEnumerable<string> principalNames, CancellationToken cancellationToken)
        {
            // Names are copied into an array in the order given; duplicates are passed on
            // unchanged.
            var users = await office365IntegrationService.GetUsersByPrincipalNamesAsync(principalNames.ToArray(), cancellationToken);
            return Ok(users);
        }

        /// <summary>
        /// The tenant id is not part of the public configuration, so the caller supplies it; Get
        /// passes the stored one and Patch passes an empty string.
        /// </summary>
        XMicrosoft365Integration ToXAPI(Microsoft365PublicConfigurationV2 config, string tenantId) =>
            new XMicrosoft365Integration()
            {
                TenantId = tenantId,
                ApplicationId = config.ApplicationId,
                ADUsers = ToXAPI(config.ADUsers),
                SharedMailboxesSync = ToXAPI(config.SharedMailboxesSync),
            };

        /// <summary>
        /// Inverse of the mapper above. It drops TenantId, which is why Patch cannot change it.
        /// </summary>
        Microsoft365PublicConfigurationV2 ToPhoneSystem(XMicrosoft365Integration xapiConfig) =>
            new Microsoft365PublicConfigurationV2
            {
                ApplicationId = xapiConfig.ApplicationId,
                ADUsers = ToPhoneSystem(xapiConfig.ADUsers),
                SharedMailboxesSync = ToPhoneSystem(xapiConfig.SharedMailboxesSync),
            };

        /// <summary>
        /// Builds the sync type, selected users and status mapping, then passes this partial model
        /// and the source to the converter, whose return value is the result.
        /// </summary>
        XADUsersSyncConfiguration ToXAPI(ADUsersSyncConfiguration data) =>
            usersADSyncConverter.ToXAPI(new XADUsersSyncConfiguration
            {
                SyncType = data.SyncType.ToXAPI(),
                SelectedUsers = data.SelectedUsers.ToArray(),
                StatusSyncConfiguration = ToXAPI(data.StatusSyncConfiguration)
            }, data);

        ADUsersSyncConfiguration ToPhoneSystem(XADUsersSyncConfiguration xapiData) =>
            usersADSyncConverter.ToPhoneSystem(new ADUsersSyncConfiguration
            {
                SyncType = xapiData.SyncType.ToPhoneSystem(),
                SelectedUsers = xapiData.SelectedUsers.ToHashSet(StringComparer.OrdinalIgnoreCase),
                StatusSyncConfiguration = ToPhoneSystem(xapiData.StatusSyncConfiguration)
            }, xapiData);

        /// <summary>
        /// Same shape as the user sync mapper but with no status mapping, used for shared mailbox
        /// sync.
        /// </summary>
        XUsersSyncConfiguration ToXAPI(UsersSyncConfiguration data) =>
            usersSyncConverter.ToXAPI(new XUsersSyncConfiguration
            {
                SyncType = data.SyncType.ToXAPI(),
                SelectedUsers = data.SelectedUsers.ToArray(),
            }, data);

        UsersSyncConfiguration ToPhoneSystem(XUsersSyncConfiguration xapiData) =>
            usersSyncConverter.ToPhoneSystem(new UsersSyncConfiguration
            {
                SyncType = xapiData.SyncType.ToPhoneSystem(),
                SelectedUsers = xapiData.SelectedUsers.ToHashSet(StringComparer.OrdinalIgnoreCase),
            }, xapiData);

        /// <summary>
        /// Copies the busy flag and maps each binding list element by element into new arrays.
        /// </summary>
        static XStatusSyncConfiguration ToXAPI(StatusSyncConfiguration data) =>
            new XStatusSyncConfiguration
            {
                PBXToM365Busy = data.PBXToM365Busy,
                PBXToM365Bindings = data.PBXToM365Bindings.Select(ToXAPI).ToArray(),
                M365ToPbxBindings = data.M365ToPbxBindings.Select(ToXAPI).ToArray(),
            };

        /// <summary>
        /// A null status section maps to busy off and two empty binding arrays; null checks apply
        /// only to the section itself, not to its lists.
        /// </summary>
        static StatusSyncConfiguration ToPhoneSystem(XStatusSyncConfiguration xapiData) =>
            new StatusSyncConfiguration
            {
                PBXToM365Busy = xapiData?.PBXToM365Busy == true,
                PBXToM365Bindings = xapiData?.PBXToM365Bindings.Select(ToPhoneSystem).ToArray() ?? Array.Empty<PbxToM365Binding>(),
                M365ToPbxBindings = xapiData?.M365ToPbxBindings.Select(ToPhoneSystem).ToArray() ?? Array.Empty<M365ToPbxBinding>(),
            };

        /// <summary>
        /// Maps one PBX-to-M365 binding; overload resolution picks the profile mapper for From and
        /// To from their declared types.
        /// </summary>
        static XPbxToM365Binding ToXAPI(PbxToM365Binding data) =>
            new XPbxToM365Binding
            {
                From = ToXAPI(data.From),
                To = ToXAPI(data.To),
            };

        /// <summary>
        /// Inverse of the binding mapper above, pairing From and To the same way.
        /// </summary>
        static PbxToM365Binding ToPhoneSystem(XPbxToM365Binding xapiData) =>
            new PbxToM365Binding
            {
                From = ToPhoneSystem(xapiData.From),
                To = ToPhoneSystem(xapiData.To),
            };

        /// <summary>
        /// Maps one M365-to-PBX binding, with From and To mapped by the overloads that match their
        /// types.
        /// </summary>
        static XM365ToPbxBinding ToXAPI(M365ToPbxBinding data) =>
            new XM365ToPbxBinding
            {
                From = ToXAPI(data.From),
                To = ToXAPI(data.To),
            };

        /// <summary>
        /// Inverse of the M365-to-PBX mapper above.
        /// </summary>
        static M365ToPbxBinding ToPhoneSystem(XM365ToPbxBinding xapiData) =>
            new M365ToPbxBinding
            {
                From = ToPhoneSystem(xapiData.From),
                To = ToPhoneSystem(xapiData.To),
            };

        /// <summary>
        /// Only Available, Away and OutOfOffice are mapped on the PBX side; any other value throws
        /// NotImplementedException, which would surface as an error from Get or Patch.
        /// </summary>
        static XSynchronizedPbxProfile ToXAPI(SynchronizedPbxProfile profile) =>
            profile switch
            {
                SynchronizedPbxProfile.Available => XSynchronizedPbxProfile.Available,
                SynchronizedPbxProfile.Away => XSynchronizedPbxProfile.Away,
                SynchronizedPbxProfile.OutOfOffice => XSynchronizedPbxProfile.OutOfOffice,
                _ => throw new NotImplementedException(),
            };

        /// <summary>
        /// Inverse of the PBX profile mapping, with the same three values and the same exception
        /// for anything else.
        /// </summary>
        static SynchronizedPbxProfile ToPhoneSystem(XSynchronizedPbxProfile profile) =>
            profile switch
            {
                XSynchronizedPbxProfile.Available => SynchronizedPbxProfile.Available,
                XSynchronizedPbxProfile.Away => SynchronizedPbxProfile.Away,
                XSynchronizedPbxProfile.OutOfOffice => SynchronizedPbxProfile.OutOfOffice,
                _ => throw new NotImplementedException(),
            };

        /// <summary>
        /// The M365 side maps nine presence values one to one, and any other value throws
        /// ArgumentOutOfRangeException naming the profile.
        /// </summary>
        static XSynchronizedM365Profile ToXAPI(SynchronizedM365Profile profile) =>
            profile switch
            {
                SynchronizedM365Profile.Available => XSynchronizedM365Profile.Available,
                SynchronizedM365Profile.Busy => XSynchronizedM365Profile.Busy,
                SynchronizedM365Profile.Away => XSynchronizedM365Profile.Away,
                SynchronizedM365Profile.AvailableIdle => XSynchronizedM365Profile.AvailableIdle,
                SynchronizedM365Profile.BusyIdle => XSynchronizedM365Profile.BusyIdle,
                SynchronizedM365Profile.DoNotDisturb => XSynchronizedM365Profile.DoNotDisturb,
                SynchronizedM365Profile.BeRightBack => XSynchronizedM365Profile.BeRightBack,
                SynchronizedM365Profile.InMeeting => XSynchronizedM365Profile.InMeeting,
                SynchronizedM365Profile.InCall => XSynchronizedM365Profile.InCall,
                _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null),
            };

        /// <summary>
        /// Inverse of the M365 profile mapping; the two switches must list the same values for
        /// Patch's round-trip comparison to hold.
        /// </summary>
        static SynchronizedM365Profile ToPhoneSystem(XSynchronizedM365Profile profile) =>
            profile switch
            {
                XSynchronizedM365Profile.Available => SynchronizedM365Profile.Available,
                XSynchronizedM365Profile.Busy => SynchronizedM365Profile.Busy,
                XSynchronizedM365Profile.Away => SynchronizedM365Profile.Away,
                XSynchronizedM365Profile.AvailableIdle => SynchronizedM365Profile.AvailableIdle,
                XSynchronizedM365Profile.BusyIdle => SynchronizedM365Profile.BusyIdle,
                XSynchronizedM365Profile.DoNotDisturb => SynchronizedM365Profile.DoNotDisturb,
                XSynchronizedM365Profile.BeRightBack => SynchronizedM365Profile.BeRightBack,
                XSynchronizedM365Profile.InMeeting => SynchronizedM365Profile.InMeeting,
                XSynchronizedM365Profile.InCall => SynchronizedM365Profile.InCall,
                _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null),
            };

        /// <summary>
        /// These fields are assigned only in the constructor and shared by all actions of one
        /// controller instance.
        /// </summary>
        IMicrosoft365ConfigurationRepository configurationRepository;
        IPhoneSystem phoneSystem;
        IMicrosoft365IntegrationService office365IntegrationService;
        IRequestAudit auditLog;
        IModelConverter<ADUsersSyncConfiguration, XADUsersSyncConfiguration> usersADSyncConverter;
        IModelConverter<UsersSyncConfiguration, XUsersSyncConfiguration> usersSyncConverter;
    }
}
