/*
 * Registers the administration API's services with Autofac, giving each one of three lifetimes:
 * one shared instance for the process (SingleInstance), one per lifetime scope, or a new one on
 * every resolve. Most services are exposed through their implemented interfaces, and some also as
 * themselves. Two registrations use factory delegates. One builds the ERP license client, with an
 * optional base-URL override read from a phone system parameter. The other resolves the current
 * request's ITenant from the caller's claims, yielding a CommonTenant, a GroupTenant or the shared
 * invalid tenant. The process-information implementation is picked by operating system when the
 * module loads.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Claims;
using Autofac;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Http;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Helpers;
using XAPI.Models;
using XAPI.OData;
using XAPI.Serialization;
using XAPI.Services;
using XAPI.Services.ImportExport;
using XAPI.Services.ImportExport.BlockListIp;
using XAPI.Services.Microsoft365;
using XAPI.Services.PhoneSystemListener;
using XAPI.Services.Reports;
using XAPI.Services.SystemInformation;
using XAPI.Tenants;
using XAPI.Validators;
using XAPI.Wizards;
using SOLLAVEX.Configuration;

namespace XAPI.Autofac;

public class XAPIModule : Module
{
	/// <summary>
	/// One shared object returned by the tenant factory whenever the caller cannot be mapped to a
	/// scope, so consumers always receive a non-null ITenant instead of an exception.
	/// </summary>
	private static readonly ITenant InvalidTenant = new InvalidTenant();

	/// <summary>
	/// Autofac calls this when the module is registered. If the same service is registered twice,
	/// Autofac's default is that the later registration wins, so order matters for overlapping
	/// registrations.
	/// </summary>
	protected override void Load(ContainerBuilder builder)
	{
		base.Load(builder);
		builder.RegisterType<FeatureCheckService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<WebApiAssembliesResolver>()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<Services.LongRunningOperations>()
			.AsImplementedInterfaces()
			.SingleInstance();
		// Open generic registration: each closed ReportExecutorService<T> requested gets its own
		// instance per lifetime scope.
		builder.RegisterGeneric(typeof(ReportExecutorService<>))
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<RightsCache>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<RouteService>()
			.AsSelf()
			.InstancePerLifetimeScope();
		builder.RegisterType<UsersCache>()
			.As<UsersCache>()
			.SingleInstance();
		builder.RegisterType<SupportInfoService>()
			.As<ISupportInfoService>()
			.SingleInstance();
		builder.RegisterType<BackupService>()
			.As<IBackupService>()
			.SingleInstance();
		builder.RegisterType<CaptureService>()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<RequestHelpService>()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<CallFlowAppLookup>()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<LicenseService>()
			.AsImplementedInterfaces()
			.SingleInstance();
		// Exposed only under IRequestAudit, so resolving the concrete RequestAudit type will fail.
		builder.RegisterType<RequestAudit>()
			.As<_BRIVOLIA.AuditLog.IRequestAudit>()
			.InstancePerLifetimeScope();
		builder.RegisterType<IntegrationProvisionService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<FxsTemplateReaderService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<CrmIntegrationService>()
			.AsSelf()
			.InstancePerLifetimeScope();
		builder.RegisterType<ConcurrencyRateService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<CreateLockService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<DNCreateService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<CallFlowAppsService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<RestrictionsReader>()
			.AsSelf()
			.SingleInstance();
		// Public settable properties are injected after construction, in addition to constructor
		// parameters.
		builder.RegisterType<TrunkConverters>()
			.AsSelf()
			.PropertiesAutowired()
			.InstancePerLifetimeScope();
		// Open generic as a singleton: one instance per closed type-argument pair, kept for the
		// container's life.
		builder.RegisterGeneric(typeof(ModelConverter<,>))
			.AsSelf()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<XDefs>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<LiveChatCounter>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<SystemOwnerWatcherService>()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<WebSiteLinkUniqService>()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<MacAddressUniqueService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ContextBucketService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<GreetingsService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		// Autofac resolves the delegate's HttpClient and IPhoneSystem parameters from the
		// container. Because this is per lifetime scope, the override parameter is read again for
		// each new scope.
		builder.Register(delegate(HttpClient httpClient, IPhoneSystem phoneSystem)
		{
			ErpLicenseService.ErpLicenseClient erpLicenseClient = new ErpLicenseService.ErpLicenseClient(httpClient);
			string parameterValue = phoneSystem.GetParameterValue("ERP_URL_OVERRIDE");
			// Only a non-empty value replaces BaseUrl; a missing or empty parameter keeps the
			// client's own default.
			if (!string.IsNullOrEmpty(parameterValue))
			{
				erpLicenseClient.BaseUrl = parameterValue;
			}
			return erpLicenseClient;
		}).AsImplementedInterfaces().InstancePerLifetimeScope();
		// No lifetime is given here or on the next two lines, so Autofac's default applies: a new
		// instance on every resolve.
		builder.RegisterType<ExtensionBulkUpdate>().As<IExtensionBulkUpdate>();
		builder.RegisterType<ExtensionsImportExportService>().As<IExtensionsImportExportService>();
		builder.RegisterType<BlockListIpImportExport>().As<IBlockListIpImportExport>();
		builder.RegisterType<FriendlySlimCsvColumns>()
			.AsSelf()
			.InstancePerLifetimeScope();
		builder.RegisterType<FullCsvColumns>()
			.AsSelf()
			.InstancePerLifetimeScope();
		builder.RegisterType<FileCallbackResultExecutor>()
			.AsSelf()
			.InstancePerLifetimeScope();
		builder.RegisterType<PhoneSystemListenerService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<FirewallService>()
			.AsImplementedInterfaces()
			.SingleInstance();
		builder.RegisterType<Microsoft365TeamsService>()
			.As<IMicrosoft365TeamsService>()
			.SingleInstance();
		builder.RegisterType<Microsoft365IntegrationService>()
			.As<IMicrosoft365IntegrationService>()
			.SingleInstance();
		builder.RegisterType<NotificationSettingsService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<DbInformationService>()
			.As<IDbInformationService>()
			.SingleInstance();
		builder.RegisterType<PurgeDbRecordsService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<PurgeBinaryLogsService>()
			.AsSelf()
			.SingleInstance();
		builder.RegisterType<GatewayParameterReaderService>()
			.AsSelf()
			.SingleInstance();
		// Checked once at load time, so exactly one IProcessInformationService implementation is
		// registered.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			builder.RegisterType<PerfCounterProcessInformationService>()
				.As<IProcessInformationService>()
				.SingleInstance();
		}
		else
		{
			builder.RegisterType<ManagedProcessInformationService>()
				.As<IProcessInformationService>()
				.SingleInstance();
		}
		builder.RegisterType<ProcessService>()
			.AsSelf()
			.SingleInstance();
		// AutoActivate builds this singleton when the container is built, not on first resolve.
		builder.RegisterType<SystemInformationService>()
			.As<ISystemInformationService>()
			.SingleInstance()
			.AutoActivate();
		builder.RegisterType<BlocklistService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		// Registered both as itself and as its interfaces; within one scope, both routes return
		// the same instance.
		builder.RegisterType<MembershipService>()
			.AsSelf()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ParkingService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<PromptSetReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ParameterService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<OutboundRuleWriterService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<OutboundRuleReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<UserGroupReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<DestinationService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<TrunksWriterService>()
			.AsSelf()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<TrunksReaderService>()
			.AsSelf()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<InboundRuleReaderService>()
			.AsSelf().AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<InboundRuleWriterService>()
			.AsSelf().AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ContactsService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ReceptionistReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ReceptionistWriterService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ServicePrincipalService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<QueuesReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<QueuesWriterService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<RingGroupReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<RingGroupWriterService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<GroupsReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<GroupsWriterService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<UsersReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<UsersWriterService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<WebsiteLinkService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<SBCService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<CallHistoryReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<RecordingsReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ChatHistoryReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<ChatMessagesHistoryReaderService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<MCMLicenseService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<FaxService>()
			.AsImplementedInterfaces()
			.InstancePerLifetimeScope();
		builder.RegisterType<EmergencyGeoLocationsService>()
			.AsSelf()
			.InstancePerLifetimeScope();
		// Tenant factory. Being per lifetime scope, it runs at most once per scope, and every
		// consumer in that scope shares the result.
		builder.Register(delegate(IComponentContext context)
		{
			// Autofac tags its root scope "root". Resolving here would create a tenant that lives
			// as long as the container and is shared by every request, so this fails loudly
			// instead.
			if (context.Resolve<ILifetimeScope>().Tag.ToString() == "root")
			{
				throw new Exception("Tenant should never be resolved in root scope");
			}
			// HttpContext is null outside a request; the ?. turns that into a null user, which
			// yields the invalid tenant.
			ClaimsPrincipal user = context.Resolve<IHttpContextAccessor>().HttpContext?.User;
			if (user == null)
			{
				return InvalidTenant;
			}
			IPhoneSystem phoneSystem = context.Resolve<IPhoneSystem>();
			// Checks run in order: AdminApp is tested before GlobalAdmin, so a principal holding
			// both roles gets a CommonTenant with no DN.
			if (user.IsInRole("AdminApp"))
			{
				return new CommonTenant(phoneSystem, null);
			}
			if (user.IsInRole("GlobalAdmin"))
			{
				if (string.IsNullOrEmpty(user.Identity?.Name))
				{
					return InvalidTenant;
				}
				// The identity name is used directly as a DN number, and only an Extension or
				// RoutePoint is accepted.
				DN adminDn = phoneSystem.GetDNByNumber(user.Identity.Name);
				if (!(adminDn is Extension) && !(adminDn is RoutePoint))
				{
					// A rejected DN is disposed here because no tenant receives it; an accepted
					// one is passed into the tenant without being disposed here.
					adminDn?.Dispose();
					return InvalidTenant;
				}
				return new CommonTenant(phoneSystem, adminDn);
			}
			// A non-empty Tenant claim is a group number, and it takes precedence over the user's
			// own number for non-admin callers.
			string tenantNumber = user.FindFirstValue("Tenant");
			if (!string.IsNullOrEmpty(tenantNumber))
			{
				DN tenantDn = phoneSystem.GetDNByNumber(tenantNumber);
				// The pattern both tests the type and binds group. An unknown number (null) or any
				// non-Group DN gives the invalid tenant.
				if (!(tenantDn is Group group))
				{
					tenantDn?.Dispose();
					return InvalidTenant;
				}
				return new GroupTenant(phoneSystem, context.Resolve<IUserGroupRolesService>(), group);
			}
			if (string.IsNullOrEmpty(user.Identity?.Name))
			{
				return InvalidTenant;
			}
			// Fallback to the caller's own number. Example: user "101" with no admin role and no
			// Tenant claim resolves DN "101". If it is an Extension, a GroupTenant is built around
			// that DN rather than around a group.
			DN userDn = phoneSystem.GetDNByNumber(user.Identity.Name);
			if (!(userDn is Extension) && !(userDn is RoutePoint))
			{
				userDn?.Dispose();
				return InvalidTenant;
			}
			return new GroupTenant(phoneSystem, context.Resolve<IUserGroupRolesService>(), userDn);
		}).AsImplementedInterfaces().InstancePerLifetimeScope();
	}
}
