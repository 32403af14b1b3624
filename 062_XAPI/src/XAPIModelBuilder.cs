/*
 * Builds the OData data model for the phone system's management API and plugs it into ASP.NET Core
 * MVC under the xapi/v1 route prefix. AddXAPI is the entry point. It adjusts routing and query
 * options, then calls GetXAPIEdmModelV1. That method creates one ODataConventionModelBuilder and
 * passes it through a long chain of private extension methods. Each method registers an entity set
 * or singleton for one area, renames its EDM type and declares the functions (GET) and actions
 * (POST) bound to it. The builder is the only shared state, and nothing becomes a model until
 * GetEdmModel runs at the end.
 */
using System;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Firmwares;
using _BRIVOLIA.QualityMonitor;
using _BRIVOLIA.Reports.Models;
using ConfigurationManagementModel;
using ExtensionUtils.Parameters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Edm;
using Microsoft.AspNetCore.OData.Formatter.Deserialization;
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.AspNetCore.OData.Query.Expressions;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using SOLLAVEX.Configuration;
using Wm.PortalServer;
using XAPI.Models;
using XAPI.Models.Backups;
using XAPI.Models.CrmIntegration;
using XAPI.Models.Microsoft365;
using XAPI.Models.Recordings;
using XAPI.Models.Reports;
using XAPI.Models.Services;
using XAPI.Models.Updates;
using XAPI.OData;
using XAPI.Serialization;

namespace XAPI;

/// <summary>
/// Static holder for the AddXAPI extension and the per-area model registration helpers; it has no
/// instance state, and the only constant is the global page cap.
/// </summary>
public static class XAPIModelBuilder
{
    /// <summary>
    /// Passed to EnableQueryFeatures as the largest $top a client may ask for, so a query with
    /// $top=500 fails validation. Recordings declares its own model-bound limit of 10000 instead.
    /// </summary>
    private const int MaxPageSize = 100;
    /// <summary>
    /// Extension on the MVC builder. It returns the builder from AddOData so callers can keep
    /// chaining. The configuration lambda runs when the OData options are first resolved, so the
    /// model is built once per service container rather than at this call.
    /// </summary>
    public static IMvcBuilder AddXAPI(this IMvcBuilder builder)
    {
        // This overload hands the lambda the service provider, which is needed because the
        // assembly resolver comes from dependency injection.
        return builder.AddOData((opt, serviceProvider) =>
        {
            // GetRequiredService throws if no resolver is registered, which stops startup before
            // any route exists. The resolver tells the convention builder which assemblies it may
            // scan for CLR types.
            var assemblyResolver = serviceProvider.GetRequiredService<Microsoft.OData.ModelBuilder.IAssemblyResolver>();
            // Issue https://github.com/OData/AspNetCoreOData/issues/886
            // Issue https://github.com/OData/AspNetCoreOData/issues/994
            var index = opt.Conventions.IndexOf(conv => conv is ActionRoutingConvention);
            // IndexOf yields -1 when no stock action convention is present. In that case nothing
            // is replaced and the list stays as it is. Replacing in place, rather than adding,
            // keeps a single convention responsible for action routes.
            if (index >= 0)
                opt.Conventions[index] = new ActionRoutingConventionAllowFormBody();
            // Keys must be written in parentheses, so Users(5) routes while Users/5 does not.
            opt.RouteOptions.EnableKeyAsSegment = false;
            // Bound operations must carry the namespace set in GetXAPIEdmModelV1. For example, GET
            // xapi/v1/Users/Pbx.GetByNumber(number='100') routes, but
            // Users/GetByNumber(number='100') does not.
            opt.RouteOptions.EnableUnqualifiedOperationCall = false;
            // Turns on the standard query options ($filter, $select, $expand, $orderby, $count)
            // for every route and caps $top at MaxPageSize.
            opt.EnableQueryFeatures(MaxPageSize);
            // Makes the OData layer treat DateTime values without an offset as UTC when it
            // serializes them and when it evaluates filters.
            opt.TimeZone = TimeZoneInfo.Utc;
            // Registers the model under the xapi/v1 prefix. The lambda fills a container that
            // belongs to this route only, so its registrations override the OData defaults only
            // here.
            opt
            .AddRouteComponents("xapi/v1", GetXAPIEdmModelV1(assemblyResolver), (services) =>
            {
                // Route-scoped singletons replace the stock error serializer, serializer provider,
                // resource deserializer and $search binder. Every request on xapi/v1 passes
                // through these types.
                services.AddSingleton<ODataErrorSerializer, SafeODataErrorSerializer>();
                services.AddSingleton<IODataSerializerProvider, IngoreNullEntityPropertiesSerializerProvider>();
                services.AddSingleton<ODataResourceDeserializer, CustomODataResourceDeserializer>();
                services.AddSingleton<ISearchBinder, ODataSearchBinder>();
                // The factory runs once because the registration is a singleton. Handlers
                // resolving IPhoneSystem get whatever PhoneSystem.Root holds at that first
                // resolution.
                services.AddSingleton<IPhoneSystem>((prov) => PhoneSystem.Root);
            });
        });
    }

    /// <summary>
    /// Publishes receptionists as the Receptionists set with the EDM type renamed to Receptionist.
    /// Setting Name after the first Function call works because type names are read only when
    /// GetEdmModel builds the model.
    /// </summary>
    private static void AddIvrs(this ODataConventionModelBuilder builder)
    {
        var funtions = builder.EntityType<XReceptionist>();
        // Collection-bound function that takes a string number and returns one non-null entity
        // tied to the Receptionists set. For example, GET
        // Receptionists/Pbx.GetByNumber(number='800').
        funtions.Collection.Function("GetByNumber").ReturnsFromEntitySet<XReceptionist>("Receptionists").NonNullable().Parameter<string>("number").NonNullable();
        funtions.Name = "Receptionist";
        builder.EntitySet<XReceptionist>("Receptionists");
        // Returns an XFirstAvailableNumber. The same function pattern is repeated for ring groups,
        // queues, users and trunks, each under its own name.
        funtions.Collection.Function("GetFirstAvailableReceptionistNumber").Returns<XFirstAvailableNumber>().NonNullable();
    }

    /// <summary>
    /// Same shape as AddIvrs: a renamed RingGroup type, the RingGroups set, lookup by number and a
    /// first-available-number function.
    /// </summary>
    private static void AddRingGroups(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XRingGroup>();
        functions.Collection.Function("GetByNumber").ReturnsFromEntitySet<XRingGroup>("RingGroups").NonNullable().Parameter<string>("number").NonNullable();
        functions.Name = "RingGroup";
        builder.EntitySet<XRingGroup>("RingGroups");
        functions.Collection.Function("GetFirstAvailableRingGroupNumber").Returns<XFirstAvailableNumber>().NonNullable();
    }

    /// <summary>
    /// Contacts carry only collection-bound operations; none is bound to a single contact.
    /// </summary>
    private static void AddContacts(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XContact>();
        functions.Name = "Contact";
        builder.EntitySet<XContact>("Contacts");

        // Deletes by key. The POST body carries the keys as a JSON array named ids, for example
        // {"ids":[4,7,9]}.
        functions.Collection.Action("BatchContactsDelete").CollectionParameter<int>("ids").NonNullable();
        // These five delete actions declare no parameters, so the action name alone selects what
        // is deleted.
        functions.Collection.Action("AllContactsBulkDelete").NonNullable();
        functions.Collection.Action("Office365ContactsBulkDelete").NonNullable();
        functions.Collection.Action("Office365PersonalContactsBulkDelete").NonNullable();
        functions.Collection.Action("GooglePersonalContactsBulkDelete").NonNullable();
        functions.Collection.Action("CRMContactsBulkDelete").NonNullable();

        // Export is a GET function and import a POST action. ImportContacts declares no parameters
        // in the model.
        functions.Collection.Function("ExportContacts").Returns<IActionResult>().NonNullable();
        functions.Collection.Action("ImportContacts").NonNullable();

        // Get and Set share XContactsDirSearchSettings, so a client can read the object, change it
        // and post it back under the dirSearchSettings key.
        functions.Collection.Function("GetDirSearchSettings").Returns<XContactsDirSearchSettings>().NonNullable();
        functions.Collection.Action("SetDirSearchSettings").Parameter<XContactsDirSearchSettings>("dirSearchSettings").NonNullable();
    }

    /// <summary>
    /// Call cost rows are an entity set of their own, named CallCostSettings for both the set and
    /// the type.
    /// </summary>
    private static void AddCallCosts(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XCallCostSettings>();
        functions.Name = "CallCostSettings";
        builder.EntitySet<XCallCostSettings>("CallCostSettings");

        functions.Collection.Function("ExportCallCosts").Returns<IActionResult>().NonNullable();
        // Takes a collection of the entity type itself, so several cost rows travel in one POST
        // body under costs.
        functions.Collection.Action("UpdateCost").CollectionParameter<XCallCostSettings>("costs").NonNullable();
    }

    /// <summary>
    /// FXS devices get a set and one action bound to a single device.
    /// </summary>
    private static void AddFxs(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XFxs>();
        functions.Name = "Fxs";
        builder.EntitySet<XFxs>("Fxs");

        // Called as POST Fxs(key)/Pbx.RegenerateWebCredentials. It returns that device as an
        // entity of the Fxs set.
        functions.Action("RegenerateWebCredentials").ReturnsFromEntitySet<XFxs>("Fxs");
    }

    /// <summary>
    /// Registers only the set and the renamed type, with no operations; AddFxsRegistars below
    /// follows the same pattern.
    /// </summary>
    private static void AddCountries(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XCountry>();
        functions.Name = "Country";
        builder.EntitySet<XCountry>("Countries");
    }

    private static void AddFxsRegistars(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XRegistrarFxs>();
        functions.Name = "RegistrarFxs";
        builder.EntitySet<XRegistrarFxs>("RegistrarFxs");
    }

    /// <summary>
    /// Queues follow the receptionist pattern and add a statistics reset bound to one queue.
    /// </summary>
    private static void AddQueues(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XQueue>();
        functions.Collection.Function("GetByNumber").ReturnsFromEntitySet<XQueue>("Queues").NonNullable().Parameter<string>("number").NonNullable();
        functions.Name = "Queue";
        // EntitySet returns the set configuration. Its EntityType is the same XQueue configuration
        // as the functions variable, so the action binds to a single queue: POST
        // Queues(id)/Pbx.ResetQueueStatistics.
        builder.EntitySet<XQueue>("Queues").EntityType.Action("ResetQueueStatistics");
        functions.Collection.Function("GetFirstAvailableQueueNumber").Returns<XFirstAvailableNumber>().NonNullable();
    }

    /// <summary>
    /// Parkings offer lookup by number but no first-available-number function.
    /// </summary>
    private static void AddParkings(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XParking>();
        functions.Collection.Function("GetByNumber").ReturnsFromEntitySet<XParking>("Parkings").NonNullable().Parameter<string>("number").NonNullable();
        functions.Name = "Parking";
        builder.EntitySet<XParking>("Parkings");
    }

    private static void AddServicePrincipals(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XServicePrincipal>();
        functions.Name = "ServicePrincipal";
        // Bound to one principal. It returns a non-null string from POST
        // ServicePrincipals(id)/Pbx.GenerateAppToken.
        functions.Action("GenerateAppToken").Returns<string>().NonNullable();
        builder.EntitySet<XServicePrincipal>("ServicePrincipals");
    }

    /// <summary>
    /// Call flow apps expose file listing and deletion per app, both bound to a single entity.
    /// </summary>
    private static void AddCallFlow(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XCallFlowApp>();
        functions.Name = "CallFlowApp";
        functions.Function("GetFiles").ReturnsCollection<string>().NonNullable();
        // Deletes one file of the addressed app. The POST body must carry the filename key with a
        // non-null string.
        functions.Action("DeleteFile").NonNullable().Parameter<string>("filename").NonNullable();
        builder.EntitySet<XCallFlowApp>("CallFlowApps");
    }

    /// <summary>
    /// Declares unbound operations only. They are published as imports at the service root without
    /// the Pbx qualifier, for example GET xapi/v1/GetUpdates() and POST xapi/v1/InstallUpdates.
    /// </summary>
    private static void AddUpdates(this ODataConventionModelBuilder builder)
    {
        // The Get/Set pair shares XUpdateSettings, so the object read here is the shape expected
        // under the settings key.
        builder.Function("GetUpdateSettings").Returns<XUpdateSettings>().NonNullable();
        builder.Action("SetUpdateSettings").Parameter<XUpdateSettings>("settings").NonNullable();
        builder.Function("HasDebianUpgrade").Returns<bool>().NonNullable();
        builder.Action("UpgradeDebian");
        // Four list functions share XUpdateList and differ only in the kind of updates their names
        // select.
        builder.Function("GetUpdates").Returns<XUpdateList>().NonNullable();
        builder.Function("GetPromptSetUpdates").Returns<XUpdateList>().NonNullable();
        builder.Function("GetClientCrmUpdates").Returns<XUpdateList>().NonNullable();
        builder.Function("GetServerCrmUpdates").Returns<XUpdateList>().NonNullable();
        builder.Action("InstallUpdates").Parameter<XInstallUpdates>("install").NonNullable();
        builder.Function("GetUpdatesStats").Returns<XUpdatesStats>().NonNullable();
    }

    /// <summary>
    /// The backup type is renamed Backups, the same text as its set name. The settings operations
    /// hang off the collection, while Restore and GetBackupExtras are bound to one backup.
    /// </summary>
    private static void AddBackups(this ODataConventionModelBuilder builder)
    {
        var backups = builder.EntityType<XBackup>();
        backups.Name = "Backups";
        builder.EntitySet<XBackup>("Backups");
        // Registers XCreateBackup as a complex type so the parameter below has a structured type
        // in the model.
        builder.ComplexType<XCreateBackup>();
        // The parameter is named description even though it carries a whole XCreateBackup, so the
        // JSON body key must be description.
        backups.Collection.Action("Backup").Parameter<XCreateBackup>("description").NonNullable();
        // Bound to one backup: POST Backups(id)/Pbx.Restore. Both a non-null password string and a
        // long footprint must be in the body.
        var restore = backups.Action("Restore");
        restore.Parameter<string>("password").NonNullable();
        restore.Parameter<long>("footprint").NonNullable();
        backups.Function("GetBackupExtras").Returns<XBackupExtras>().NonNullable();
        backups.Collection.Function("GetCanCreateBackup").Returns<bool>().NonNullable();
        // Each settings area (backup, repository, failover, restore) has a Get function and a Set
        // action over the same type, so round-tripping keeps the shape.
        backups.Collection.Function("GetBackupSettings").Returns<XBackupSettings>().NonNullable();
        backups.Collection.Action("SetBackupSettings").Parameter<XBackupSettings>("settings").NonNullable();
        backups.Collection.Function("GetBackupRepositorySettings").Returns<XBackupRepositorySettings>().NonNullable();
        backups.Collection.Action("SetBackupRepositorySettings").Parameter<XBackupRepositorySettings>("settings").NonNullable();
        backups.Collection.Function("GetBackupFailoverSettings").Returns<XBackupFailoverSettings>().NonNullable();
        backups.Collection.Action("SetBackupFailoverSettings").Parameter<XBackupFailoverSettings>("settings").NonNullable();
        backups.Collection.Function("GetFailoverScripts").ReturnsCollection<XFailoverScriptFile>().NonNullable();
        backups.Collection.Function("GetRestoreSettings").Returns<XRestoreSettings>().NonNullable();
        backups.Collection.Action("SetRestoreSettings").Parameter<XRestoreSettings>("settings").NonNullable();
    }

    /// <summary>
    /// Users are the largest area. Operations bound to a single user also apply to the MyUser
    /// singleton, because that singleton reuses the XUser type.
    /// </summary>
    private static void AddUsers(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XUser>();
        // Takes a string number and returns one non-null user from the Users set, for example GET
        // Users/Pbx.GetByNumber(number='101').
        functions.Collection.Function("GetByNumber").ReturnsFromEntitySet<XUser>("Users").NonNullable().Parameter<string>("number").NonNullable();
        functions.Name = "User";
        builder.EntitySet<XUser>("Users");

        // Bound to one user and returns a non-null string; SendWelcomeEmail below is also per user
        // and returns nothing.
        functions.Function("GenerateProvLink").Returns<string>().NonNullable();
        functions.Action("SendWelcomeEmail");
        functions.Collection.Function("GetFirstAvailableExtensionNumber").Returns<XFirstAvailableNumber>().NonNullable();
        functions.Collection.Function("GetFirstAvailableHotdeskingNumber").Returns<XFirstAvailableNumber>().NonNullable();
        // Per-user action with a required integer days in the body. GetMonitorStatus below returns
        // a collection of MonitoringState for the whole set.
        functions.Action("SetMonitorStatus").Parameter<int>("days").NonNullable();
        functions.Collection.Function("GetMonitorStatus").ReturnsCollection<MonitoringState>().NonNullable();
        // dn is left nullable while destination must be non-null. The CallControlResultResponse
        // return is not marked non-null, so it may be null.
        var makeCall = functions.Collection.Action("MakeCall");
        makeCall.Parameter<string>("dn");
        makeCall.Parameter<string>("destination").NonNullable();
        makeCall.Returns<CallControlResultResponse>();
        // Per-user regeneration driven by RegenerateOptions, as opposed to RegeneratePasswords,
        // which takes a list of user keys.
        functions.Action("Regenerate").Parameter<RegenerateOptions>("opts").NonNullable();
        // Phone commands are addressed by MAC string rather than by user key, so they are bound to
        // the collection.
        functions.Collection.Action("RebootPhone").Parameter<string>("mac").NonNullable();
        functions.Collection.Action("ReprovisionPhone").Parameter<string>("mac").NonNullable();
        var upgradePhone = functions.Collection.Action("UpgradePhone");
        upgradePhone.Parameter<string>("mac").NonNullable();
        upgradePhone.Parameter<string>("version").NonNullable();
        upgradePhone.Parameter<string>("useragent").NonNullable();
        functions.Function("GetPhoneSecret").Returns<string>().NonNullable();
        functions.Collection.Function("GetPhoneRegistrar").Returns<XPhoneRegistrar>().NonNullable().Parameter<string>("mac").NonNullable();
        // user carries the values to apply. ids is marked Optional, so the body may omit it
        // entirely.
        var bulkUpdate = functions.Collection.Action("BulkUpdate");
        bulkUpdate.Parameter<XUser>("user").NonNullable();
        bulkUpdate.CollectionParameter<int>("ids").Optional();
        // Declared as an action, so the list of MACs travels in the POST body rather than the URL.
        // GetDuplicatedEmails and GetMultiEditGreetings use the same pattern.
        functions.Collection.Action("GetPhoneRegistrars").ReturnsCollection<XPhoneRegistrar>().NonNullable().CollectionParameter<string>("macs").NonNullable();
        // Bound to one user and returns a non-null bool.
        functions.Function("HasDuplicatedEmail").Returns<bool>().NonNullable();
        functions.Collection.Action("GetDuplicatedEmails").ReturnsCollection<string>().NonNullable().CollectionParameter<string>("emails").NonNullable();
        var regeneratePasswords = functions.Collection.Action("RegeneratePasswords");
        regeneratePasswords.Parameter<RegenerateOptions>("opts").NonNullable();
        // This parameter is spelled Ids with a capital I, unlike the ids used elsewhere. Parameter
        // names are case-sensitive, so the body key must match exactly.
        regeneratePasswords.CollectionParameter<int>("Ids").NonNullable();
        // Returns one UserDeleteError per failed key. That error type is nested in
        // UsersController.
        functions.Collection.Action("BatchDelete").ReturnsCollection<UsersController.UserDeleteError>().CollectionParameter<int>("ids").NonNullable();
        // As a function, both parameters go in the URL, for example GET
        // Users/Pbx.DownloadGreeting(userId=5,fileName='a.wav').
        var downloadGreeting = functions.Collection.Function("DownloadGreeting").Returns<IActionResult>().NonNullable();
        downloadGreeting.Parameter<int>("userId").NonNullable();
        downloadGreeting.Parameter<string>("fileName").NonNullable();
        // Unlike the other bulk operations, the keys arrive as one non-null string rather than an
        // integer collection.
        functions.Collection.Action("ExportSelectedExtensions").Returns<IActionResult>().NonNullable().Parameter<string>("ids").NonNullable();
        // Returns users from the Users set, and the collection itself is not marked non-null.
        functions.Collection.Function("ExportExtensions").ReturnsCollectionFromEntitySet<XUser>("Users");
        var recordGreeting = functions.Action("MakeCallUserRecordGreeting");
        recordGreeting.Parameter<string>("dn").NonNullable();
        recordGreeting.Parameter<string>("filename").NonNullable();
        // XMultiEditUserData is registered as a complex type so MultiUserUpdate below can take it
        // as its user parameter beside the key list.
        builder.ComplexType<XMultiEditUserData>();
        var multiUserUpdate = functions.Collection.Action("MultiUserUpdate");
        multiUserUpdate.CollectionParameter<int>("ids").NonNullable();
        multiUserUpdate.Parameter<XMultiEditUserData>("user").NonNullable();
        // Returns XGreetingFile, the complex type renamed GreetingFile in GetXAPIEdmModelV1.
        functions.Collection.Action("GetMultiEditGreetings").ReturnsCollection<XGreetingFile>().NonNullable().CollectionParameter<int>("ids").NonNullable();
        var multiDeleteGreeting = functions.Collection.Action("MultiDeleteGreeting");
        multiDeleteGreeting.CollectionParameter<int>("ids").NonNullable();
        multiDeleteGreeting.Parameter<string>("filename").NonNullable();
        functions.Collection.Action("ReprovisionAllPhones").CollectionParameter<int>("ids").NonNullable();
    }

    private static void AddPhoneLogos(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XPhoneLogo>();
        functions.Name = "PhoneLogo";
        builder.EntitySet<XPhoneLogo>("PhoneLogos");
    }

    /// <summary>
    /// Groups get the renamed Group type. Collection actions here address a group by number, id or
    /// GroupId, while the MyGroup operations in GetXAPIEdmModelV1 bind to a single group.
    /// </summary>
    private static void AddGroups(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XGroup>();
        functions.Name = "Group";
        builder.EntitySet<XGroup>("Groups");

        // Two ways to delete: by string number or by integer id, each as a separate action.
        functions.Collection.Action("DeleteCompanyByNumber").Parameter<string>("number").NonNullable();
        functions.Collection.Action("DeleteCompanyById").Parameter<int>("id").NonNullable();
        functions.Function("GetRestrictions").Returns<XRestrictions>().NonNullable();
        // licenseKey is a required string and GroupId the group's required id, as the controller
        // binds them. The group is named in the body, not in the URL key.
        var replaceKey = functions.Collection.Action("ReplaceGroupLicenseKey");
        replaceKey.Parameter<string>("licenseKey").NonNullable();
        replaceKey.Parameter<int>("GroupId").NonNullable();
        functions.Collection.Action("UnlinkGroupPartner").Parameter<int>("GroupId").NonNullable();
        var linkPartner = functions.Collection.Action("LinkGroupPartner");
        linkPartner.Parameter<string>("resellerId").NonNullable();
        linkPartner.Parameter<int>("GroupId").NonNullable();
    }

    /// <summary>
    /// The prompt set type is not renamed, so it keeps its CLR name in the model.
    /// </summary>
    private static void AddPromptSets(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XPromptSet>();
        builder.EntitySet<XPromptSet>("PromptSets");
        // Returns one entity from PromptSets, or null, since the return is not marked non-null.
        functions.Collection.Function("GetActive").ReturnsFromEntitySet<XPromptSet>("PromptSets");
        functions.Action("SetActive");
        // Bound to the source set. overrides is a full XPromptSet in the body, and the result is a
        // non-null entity of PromptSets.
        functions.Action("Copy").ReturnsFromEntitySet<XPromptSet>("PromptSets").NonNullable().Parameter<XPromptSet>("overrides").NonNullable();
        functions.Action("SetAlternatePronunciation").Parameter<bool>("alternatePronunciation").NonNullable();
        // Play and record each take the prompt id and the extension as required strings in the
        // body.
        var playPrompt = functions.Action("PlayPrompt");
        playPrompt.Parameter<string>("promptId").NonNullable();
        playPrompt.Parameter<string>("extension").NonNullable();
        var recordPrompt = functions.Action("RecordPrompt");
        recordPrompt.Parameter<string>("promptId").NonNullable();
        recordPrompt.Parameter<string>("extension").NonNullable();
    }

    private static void AddOutboundRules(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XOutboundRule>();
        functions.Name = "OutboundRule";
        builder.EntitySet<XOutboundRule>("OutboundRules");
        // Required makes purgeObject a mandatory body member.
        functions.Collection.Action("Purge").Parameter<XOutboundRulePurge>("purgeObject").Required();
        // Moves one rule: id names it and up picks the direction, for example {"id":12,"up":true}.
        var moveUpDown = functions.Collection.Action("MoveUpDown");
        moveUpDown.Parameter<int>("id").NonNullable();
        moveUpDown.Parameter<bool>("up").NonNullable();
        functions.Collection.Function("GetEmergencyOutboundRules").ReturnsCollection<XOutboundRule>().NonNullable();
    }

    /// <summary>
    /// Parameters are looked up by name through GetParameterByName, which returns one non-null
    /// entity of Parameters.
    /// </summary>
    private static void AddParameters(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XParameter>();
        functions.Collection.Function("GetParameterByName").ReturnsFromEntitySet<XParameter>("Parameters").NonNullable().Parameter<string>("name").NonNullable();
        functions.Name = "Parameter";
        builder.EntitySet<XParameter>("Parameters");
    }

    /// <summary>
    /// DN properties are managed through collection actions keyed by dnNumber, not through the
    /// set's own key.
    /// </summary>
    private static void AddDnProperties(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XDNProperty>();
        functions.Name = "DNProperty";
        builder.EntitySet<XDNProperty>("DNProperties");
        var createProperty = functions.Collection.Action("CreateDNProperty").NonNullable();
        createProperty.Parameter<string>("dnNumber").NonNullable();
        createProperty.Parameter<XDNProperty>("property").NonNullable();
        var updateProperty = functions.Collection.Action("UpdateDNProperty").NonNullable();
        updateProperty.Parameter<string>("dnNumber").NonNullable();
        updateProperty.Parameter<XDNProperty>("property").NonNullable();
        var deleteProperty = functions.Collection.Action("DeleteDNProperty").NonNullable();
        deleteProperty.Parameter<string>("dnNumber").NonNullable();
        deleteProperty.Parameter<string>("propertyName").NonNullable();
        // Returns every property of one DN as a collection tied to DNProperties.
        // GetDNPropertyByName below narrows it to one name.
        functions.Collection.Function("GetPropertiesByDn").ReturnsCollectionFromEntitySet<XDNProperty>("DNProperties").NonNullable().Parameter<string>("dnNumber").NonNullable();
        var propertyByName = functions.Collection.Function("GetDNPropertyByName").ReturnsFromEntitySet<XDNProperty>("DNProperties").NonNullable();
        propertyByName.Parameter<string>("dnNumber").NonNullable();
        propertyByName.Parameter<string>("name").NonNullable();
    }

    private static void AddCustomPrompts(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XCustomPrompt>();
        functions.Name = "CustomPrompt";
        builder.EntitySet<XCustomPrompt>("CustomPrompts");
        // Collection-bound, so the target DN and the file name both travel in the body.
        var recordPrompt = functions.Collection.Action("MakeCallRecordCustomPrompt");
        recordPrompt.Parameter<string>("dn").NonNullable();
        recordPrompt.Parameter<string>("filename").NonNullable();
    }

    private static void AddBlocklist(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XBlocklistAddr>();
        functions.Name = "BlocklistAddr";

        // Blocklist keys are integers here, while BlackListNumbers and WebsiteLinks below take
        // their ids as strings.
        functions.Collection.Action("BulkIpsDelete").CollectionParameter<int>("ids").NonNullable();
        builder.EntitySet<XBlocklistAddr>("Blocklist");
    }

    private static void AddBlackListNumbers(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XBlackListNumber>();
        functions.Name = "BlackListNumber";

        functions.Collection.Action("BulkNumbersDelete").CollectionParameter<string>("ids").NonNullable();
        builder.EntitySet<XBlackListNumber>("BlackListNumbers");
    }

    private static void AddWeblinks(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XWebsiteLink>();
        functions.Name = "Weblink";

        functions.Collection.Action("BulkLinksDelete").CollectionParameter<string>("ids").NonNullable();
        // Posts an XChatLinkNameValidation under the model key and declares no return value.
        functions.Collection.Action("ValidateLink").Parameter<XChatLinkNameValidation>("model").NonNullable();
        builder.EntitySet<XWebsiteLink>("WebsiteLinks");
    }

    private static void AddPeers(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XPeer>();
        functions.Name = "Peer";
        builder.EntitySet<XPeer>("Peers");
        functions.Collection.Function("GetPeerByNumber").ReturnsFromEntitySet<XPeer>("Peers").NonNullable().Parameter<string>("number").NonNullable();
        functions.Collection.Function("GetReportPeers").ReturnsCollectionFromEntitySet<XPeer>("Peers").NonNullable();
        // Declared as an action so the number list sits in a RetreivePeersRequest body. It returns
        // peers tied to the Peers set.
        functions.Collection.Action("RetreivePeersByNumbers").ReturnsCollectionFromEntitySet<XPeer>("Peers").Parameter<RetreivePeersRequest>("peersRequest").NonNullable();
    }

    /// <summary>
    /// Tenant and global properties share one XProperty type named Property. AddGlobalProperties
    /// sets the same name again and adds a second set over it.
    /// </summary>
    private static void AddTenantProperties(this ODataConventionModelBuilder builder)
    {
        var properties = builder.EntityType<XProperty>();

        properties.Name = "Property";
        builder.EntitySet<XProperty>("TenantProperties");
    }

    private static void AddGlobalProperties(this ODataConventionModelBuilder builder)
    {
        var properties = builder.EntityType<XProperty>();

        properties.Name = "Property";
        builder.EntitySet<XProperty>("GlobalProperties");
    }

    private static void AddDirectories(this ODataConventionModelBuilder builder)
    {
        // Unbound action published at the root as POST xapi/v1/GetDirectoryInfo. Its
        // XSystemDirectory return is not marked non-null.
        builder.Action("GetDirectoryInfo").Returns<XSystemDirectory>().Parameter<XDirectoryParameters>("parameters").NonNullable();
    }

    /// <summary>
    /// Each EntityType call returns the same XRecording configuration, so all the operations below
    /// land on one type.
    /// </summary>
    private static void AddRecordings(this ODataConventionModelBuilder builder)
    {
        builder.EntityType<XRecording>().Name = "Recording";
        // Model-bound settings for this type enable $expand and $count and set both the maximum
        // $top and the server page size to 10000.
        builder.EntitySet<XRecording>("Recordings").EntityType.Expand().Count().Page(10000, 10000);

        builder.EntityType<XRecording>().Collection.Action("PurgeArchive");
        builder.EntityType<XRecording>().Collection.Action("PurgeLocal");
        builder.EntityType<XRecording>().Collection.Action("Archive");
        builder.EntityType<XRecording>().Collection.Action("BulkRecordingsArchive").CollectionParameter<int>("ids").NonNullable();
        builder.EntityType<XRecording>().Collection.Action("BulkRecordingsDelete").CollectionParameter<int>("ids").NonNullable();

        builder.EntityType<XRecording>().Collection.Function("GetRecordingRepositorySettings").Returns<XRecordingRepositorySettings>().NonNullable();
        builder.EntityType<XRecording>().Collection.Action("SetRecordingRepositorySettings").Parameter<XRecordingRepositorySettings>("settings").NonNullable();
        // Function with recId in the URL: GET Recordings/Pbx.DownloadRecording(recId=42).
        builder.EntityType<XRecording>().Collection.Function("DownloadRecording").Returns<IActionResult>().NonNullable().Parameter<int>("recId").NonNullable();
    }

    private static void AddTrunks(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XTrunk>();

        functions.Name = "Trunk";
        functions.Collection.Function("GetTrunkByNumber").ReturnsFromEntitySet<XTrunk>("Trunks").NonNullable().Parameter<string>("number").NonNullable();
        // InitMasterBridge and InitSlaveBridge take no parameters and return a non-null entity of
        // Trunks.
        functions.Collection.Function("InitMasterBridge").ReturnsFromEntitySet<XTrunk>("Trunks").NonNullable();
        functions.Collection.Function("InitSlaveBridge").ReturnsFromEntitySet<XTrunk>("Trunks").NonNullable();
        functions.Collection.Action("SetRoutes").Parameter<SetRouteRequest>("routes").NonNullable();
        // template goes in the URL, for example GET Trunks/Pbx.InitTrunk(template='x').
        functions.Collection.Function("InitTrunk").NonNullable().ReturnsFromEntitySet<XTrunk>("Trunks").NonNullable().Parameter<string>("template").NonNullable();
        // Collection-bound, so the trunk is named by the id in the body rather than by the URL
        // key.
        functions.Collection.Action("RefreshRegistration").NonNullable().Parameter<int>("id").NonNullable();

        functions.Function("ExportTrunk").Returns<IActionResult>().NonNullable();

        functions.Collection.Function("GetFirstAvailableTrunkNumber").Returns<XFirstAvailableNumber>().NonNullable();
        // Both provisioning actions take the same XProvisionTrunk body. The first returns an
        // XAutoProvisionTrunk, the second a Trunks entity.
        functions.Collection.Action("GetProviderAvailablePhoneNumbers").Returns<XAutoProvisionTrunk>().NonNullable().Parameter<XProvisionTrunk>("model").NonNullable();
        functions.Collection.Action("FinalizeTrunkProvisioning").ReturnsFromEntitySet<XTrunk>("Trunks").NonNullable().Parameter<XProvisionTrunk>("model").NonNullable();

        // The set is declared last, after functions already name Trunks; this works because the
        // model is only built in GetEdmModel.
        builder.EntitySet<XTrunk>("Trunks");
    }

    private static void AddInboundRules(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XInboundRule>();

        functions.Name = "InboundRule";
        builder.EntitySet<XInboundRule>("InboundRules");
        // Deletes inbound rules by integer keys under ids. ExportCallerIdRules below returns rules
        // tied to the InboundRules set.
        functions.Collection.Action("BulkInboundRulesDelete").CollectionParameter<int>("ids").NonNullable();
        functions.Collection.Function("ExportCallerIdRules").ReturnsCollectionFromEntitySet<XInboundRule>("InboundRules");
    }

    /// <summary>
    /// SBCs and the three template kinds below register only a set and a renamed type, with no
    /// operations.
    /// </summary>
    private static void AddSBCs(this ODataConventionModelBuilder builder)
    {
        builder.EntityType<XSBC>().Name = "Sbc";
        builder.EntitySet<XSBC>("Sbcs");
    }

    private static void AddFxsTemplates(this ODataConventionModelBuilder builder)
    {
        builder.EntityType<XFxsTemplate>().Name = "FxsTemplate";
        builder.EntitySet<XFxsTemplate>("FxsTemplates");
    }

    private static void AddPhoneTemplates(this ODataConventionModelBuilder builder)
    {
        builder.EntityType<XPhoneTemplate>().Name = "PhoneTemplate";
        builder.EntitySet<XPhoneTemplate>("PhoneTemplates");
    }

    private static void AddTrunkTemplates(this ODataConventionModelBuilder builder)
    {
        builder.EntityType<XTrunkTemplate>().Name = "TrunkTemplate";
        builder.EntitySet<XTrunkTemplate>("TrunkTemplates");
    }

    /// <summary>
    /// License status is a singleton, so its operations are addressed without a key, for example
    /// POST xapi/v1/LicenseStatus/Pbx.RefreshLicenseStatus.
    /// </summary>
    private static void AddLicenseStatus(this ODataConventionModelBuilder builder)
    {
        var license = builder.EntityType<XLicenseStatus>();
        license.Name = "LicenseStatus";
        builder.Singleton<XLicenseStatus>("LicenseStatus");

        license.Action("UnlinkPartner");
        license.Action("LinkPartner").Parameter<string>("resellerId").NonNullable();
        // Function, so resellerId goes in the URL. It returns a non-null XResellerInfo.
        license.Function("PartnerInfo").Returns<XResellerInfo>().NonNullable().Parameter<string>("resellerId").NonNullable();
        license.Action("RefreshLicenseStatus");

        license.Action("ReplaceLicenseKey").Parameter<string>("licenseKey").NonNullable();
        // ReplaceLicenseKey and EditLicenseInfo each take one required body member.
        license.Action("EditLicenseInfo").Parameter<XLicenseParams>("licenseParams").NonNullable();
    }

    private static void AddEventLogs(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XEventLog>();

        functions.Name = "EventLog";
        builder.EntitySet<XEventLog>("EventLogs");
        // PurgeEventLog takes no parameters, and DownloadEventLogs is a GET function over the
        // collection.
        functions.Collection.Action("PurgeEventLog");
        functions.Collection.Function("DownloadEventLogs").Returns<IActionResult>().NonNullable();
    }

    /// <summary>
    /// The service info type is not renamed. All its operations are bound to the Services
    /// collection.
    /// </summary>
    private static void AddServices(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XServiceInfo>();
        builder.EntitySet<XServiceInfo>("Services");

        functions.Collection.Action("GarbageCollect").Parameter<XGarbageCollect>("options").NonNullable();

        // Start, Stop, Enable, Disable and Restart share XServiceManageOptions, so one body shape
        // serves all five.
        functions.Collection.Action("Start").Parameter<XServiceManageOptions>("options").NonNullable();
        functions.Collection.Action("Stop").Parameter<XServiceManageOptions>("options").NonNullable();
        functions.Collection.Action("Enable").Parameter<XServiceManageOptions>("options").NonNullable();
        functions.Collection.Action("Disable").Parameter<XServiceManageOptions>("options").NonNullable();
        functions.Collection.Action("Restart").Parameter<XServiceManageOptions>("options").NonNullable();
        // RestartAll and RestartOperatingSystem take no input.
        functions.Collection.Action("RestartAll");
        functions.Collection.Action("RestartOperatingSystem");
    }

    private static void AddFirewallState(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XFirewallState>();
        // Firewall is a singleton addressed as xapi/v1/Firewall.
        builder.Singleton<XFirewallState>("Firewall");

        functions.Action("StartCheck");
        functions.Action("StopCheck");
        // Unlike most functions here, the bool result is not marked non-null.
        functions.Function("GetLastResult").Returns<bool>();
    }

    private static void AddMicrosoft365Integration(this ODataConventionModelBuilder builder)
    {
        var office = builder.EntityType<XMicrosoft365Integration>();
        // XExternalAccount is registered as a complex type because GetUsersByPrincipalNames
        // returns a collection of it.
        builder.ComplexType<XExternalAccount>();
        builder.Singleton<XMicrosoft365Integration>("Microsoft365Integration");

        office.Function("TestSubscription").Returns<XMicrosoft365SubscriptionTestResult>().NonNullable();
        office.Function("GetMicrosoft365Directory").Returns<XMicrosoft365Status>().NonNullable();
        office.Function("GetMicrosoftAccessToken").Returns<string>().NonNullable();
        // options is nullable, so the body may carry null. The same shape is used by
        // GetGoogleUsers in GetXAPIEdmModelV1.
        office.Action("GetM365Users").Returns<XExternalAccountsPage>().NonNullable().Parameter<XUsersRequestOptions>("options");
        office.Action("AuthorizePresence").Parameter<string>("accessToken").NonNullable();
        office.Action("DeauthorizePresence");
        office.Action("TestPresence");
        office.Action("GetUsersByPrincipalNames").ReturnsCollection<XExternalAccount>().NonNullable().CollectionParameter<string>("principalNames").NonNullable();
    }

    private static void AddOffice365TeamsIntegration(this ODataConventionModelBuilder builder)
    {
        var teams = builder.EntityType<XMicrosoft365TeamsIntegration>();
        builder.Singleton<XMicrosoft365TeamsIntegration>("Microsoft365TeamsIntegration");

        // fqdn goes in the URL of this singleton-bound function, which returns a non-null bool.
        teams.Function("CheckFqdnRecord").Returns<bool>().NonNullable().Parameter<string>("fqdn").NonNullable();
        teams.Function("GetDialPlanScript").Returns<IActionResult>().NonNullable();
        teams.Function("CheckMapUsersScript").Returns<bool>().NonNullable();
        teams.Function("GetMapUsersScript").Returns<IActionResult>().NonNullable();
    }

    /// <summary>
    /// Public, unlike most helpers here. Adds a voicemail settings singleton with a language list
    /// function and a delete-all action.
    /// </summary>
    public static void AddVoicemailSettings(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XVoicemailSettings>();
        builder.Singleton<XVoicemailSettings>("VoicemailSettings");

        functions.Function("GetTranscribeLanguages").ReturnsCollection<LanguageItem>().NonNullable();
        functions.Action("DeleteAllUserVoicemails");
    }

    /// <summary>
    /// Public singleton for archiving settings. Its four actions take no parameters, so each one
    /// works from whatever the singleton holds.
    /// </summary>
    public static void AddRemoteStorage(this ODataConventionModelBuilder builder)
    {
        var remote = builder.EntityType<XRemoteArchivingSettings>();
        builder.Singleton<XRemoteArchivingSettings>("RemoteArchivingSettings");

        remote.Action("ArchiveRecordings");
        remote.Action("ArchiveChats");
        remote.Action("ArchiveFaxes");
        remote.Action("ArchiveVoicemail");
    }

    private static void AddConferenceSettings(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XConferenceSettings>();
        builder.Singleton<XConferenceSettings>("ConferenceSettings");

        // Functions bound to the conference settings singleton. GetMCURow takes a guid in the URL.
        functions.Function("GetWebMeetingZones").ReturnsCollection<string>().NonNullable();
        functions.Function("GenerateApiKey").Returns<string>().NonNullable();
        functions.Action("DeleteApiKey");
        functions.Function("GetMCURequestStatus").Returns<XMCURequestStatus>().NonNullable();
        functions.Function("GetMCURow").Returns<OnBoardMcuRow>().NonNullable().Parameter<string>("guid").NonNullable();
        functions.Action("UpdateMCURequestStatus").Parameter<XMCURequestStatus>("request").NonNullable();

        // Registers the onboard MCU types as complex types before the functions below return
        // collections of them.
        builder.ComplexType<OnBoardMcuData>();
        builder.ComplexType<OnBoardMeeting>();
        builder.ComplexType<OnBoardMcuRow>();
        functions.Function("GetOnboardMcuData").ReturnsCollection<OnBoardMcuData>().NonNullable();
        functions.Function("GetOnboardMeetings").ReturnsCollection<OnBoardMeeting>().NonNullable();
        functions.Function("GetMCURows").ReturnsCollection<OnBoardMcuRow>().NonNullable();
    }

    private static void AddNotificationSettings(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XNotificationSettings>();
        builder.Singleton<XNotificationSettings>("NotificationSettings");
        // XTestResult is registered explicitly as the non-null return of TestEmail.
        builder.ComplexType<XTestResult>();
        // Takes a full XNotificationSettings in the body, separate from the singleton's stored
        // state.
        functions.Action("TestEmail").Returns<XTestResult>().NonNullable().Parameter<XNotificationSettings>("settings").NonNullable();
    }

    private static void AddEmailTemplates(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XEmailTemplate>();
        // The set is named EmailTemplate in the singular. SetDefault is bound to one template.
        builder.EntitySet<XEmailTemplate>("EmailTemplate");
        functions.Action("SetDefault");
    }

    private static void AddCrmTemplates(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XCrmTemplate>();
        builder.EntitySet<XCrmTemplate>("CrmTemplates");
        // Collection function that returns a non-null collection of XCrmTemplate without tying it
        // to the set.
        functions.Collection.Function("GeCrmtTemplates").ReturnsCollection<XCrmTemplate>().NonNullable();
    }

    private static void AddNetworkSettings(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XNetworkSettings>();
        builder.Singleton<XNetworkSettings>("NetworkSettings");
        // Returns the interface names as a non-null string collection.
        functions.Function("GetIfaces").ReturnsCollection<string>().NonNullable();
    }

    /// <summary>
    /// CDR settings and hotel services below publish only a singleton, with no operations.
    /// </summary>
    private static void AddCDRSettings(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XCDRSettings>();
        builder.Singleton<XCDRSettings>("CDRSettings");
    }

    private static void AddHotelServices(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XHotelServices>();
        builder.Singleton<XHotelServices>("HotelServices");
    }

    private static void AddFirmware(this ODataConventionModelBuilder builder)
    {
        var firmware = builder.EntityType<XFirmware>();
        builder.EntitySet<XFirmware>("Firmwares");

        // GetFirmwareState and CleanUp are collection-bound, while PushFirmwareForPhones is bound
        // to one firmware.
        firmware.Collection.Function("GetFirmwareState").Returns<XFirmwareState>().NonNullable();
        firmware.Collection.Action("CleanUp").Returns<IActionResult>().NonNullable();
        firmware.Action("PushFirmwareForPhones");
    }

    private static void AddSystemStatus(this ODataConventionModelBuilder builder)
    {
        var status = builder.EntityType<XSystemStatus>();
        builder.Singleton<XSystemStatus>("SystemStatus");
        // XSystemExtensionStatus is registered as a complex type for the SystemExtensions
        // collection, whose return is not marked non-null.
        builder.ComplexType<XSystemExtensionStatus>();
        status.Function("SystemExtensions").ReturnsCollection<XSystemExtensionStatus>();

        status.Function("IsRequestHelpEnabled").Returns<bool>().NonNullable();
        status.Function("APIToken").Returns<string>().NonNullable();
        status.Function("SystemDatabaseInformation").Returns<XSystemDatabaseInformation>().NonNullable();
        status.Function("GetVersionType").Returns<XVersionUpdateType>().NonNullable();
        status.Function("SystemHealthStatus").Returns<XSystemHealthStatus>().NonNullable();
        // The bool in SetChatLogStatus and SetMultiCompanyMode is a value type, so the enable
        // member holds true or false.
        status.Action("SetChatLogStatus").Parameter<bool>("enable");
        status.Action("StartDBMaintenance");
        status.Action("SetMultiCompanyMode").Parameter<bool>("enable");
        status.Action("RequestHelp").Parameter<XRequestHelp>("description");
        // grantPeriodDays goes in the URL, for example GET
        // SystemStatus/Pbx.GetRequestHelpLink(grantPeriodDays=3).
        status.Function("GetRequestHelpLink").Returns<string>().NonNullable().Parameter<int>("grantPeriodDays");
    }

    private static void AddActiveCalls(this ODataConventionModelBuilder builder)
    {
        var activeCalls = builder.EntityType<XActiveCall>();
        activeCalls.Name = "ActiveCall";
        builder.EntitySet<XActiveCall>("ActiveCalls");
        // Bound to one call: POST ActiveCalls(id)/Pbx.DropCall.
        activeCalls.Action("DropCall").Returns<IActionResult>().NonNullable();
    }

    private static void AddPlaylists(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XPlaylist>();
        functions.Name = "Playlist";
        builder.EntitySet<XPlaylist>("Playlists");

        // Download is a GET function and delete a POST action. Both name the file by playlistKey
        // and fileName.
        var downloadFile = functions.Collection.Function("DownloadPlaylistFile").Returns<IActionResult>().NonNullable();
        downloadFile.Parameter<string>("playlistKey").NonNullable();
        downloadFile.Parameter<string>("fileName").NonNullable();
        var deleteFile = functions.Collection.Action("DeletePlaylistFile").Returns<IActionResult>().NonNullable();
        deleteFile.Parameter<string>("playlistKey").NonNullable();
        deleteFile.Parameter<string>("fileName").NonNullable();
    }

    private static void AddMyTokens(this ODataConventionModelBuilder builder)
    {
        // Two sets share the RefreshToken type, which keeps its CLR name. RevokeToken is bound to
        // the type, so both sets expose it.
        builder.EntitySet<_BRIVOLIA.UserData.TokenStorage.RefreshToken>("MyTokens");
        builder.EntitySet<_BRIVOLIA.UserData.TokenStorage.RefreshToken>("SecurityTokens");
        builder.EntityType<_BRIVOLIA.UserData.TokenStorage.RefreshToken>().Action("RevokeToken");
    }

    private static void AddDidNumbers(this ODataConventionModelBuilder builder)
    {
        builder.EntityType<XDidNumber>().Name = "DidNumber";
        builder.EntitySet<XDidNumber>("DidNumbers");
    }

    private static void AddFaxServerSettings(this ODataConventionModelBuilder builder)
    {
        var faxSettings = builder.EntityType<XFaxServerSettings>();
        builder.Singleton<XFaxServerSettings>("FaxServerSettings");
        // Returns the size as a non-null long. CleanUpFax takes no parameters.
        faxSettings.Function("GetFaxFilesSize").Returns<long>().NonNullable();
        faxSettings.Action("CleanUpFax");
    }

    private static void AddFax(this ODataConventionModelBuilder builder)
    {
        var functions = builder.EntityType<XFax>();
        // The set and the renamed type are both called Fax. GetByNumber and InitFax return
        // non-null entities of that set.
        functions.Collection.Function("GetByNumber").ReturnsFromEntitySet<XFax>("Fax").NonNullable().Parameter<string>("number").NonNullable();
        functions.Name = "Fax";
        builder.EntitySet<XFax>("Fax");
        functions.Collection.Function("InitFax").ReturnsFromEntitySet<XFax>("Fax").NonNullable();
        functions.Collection.Action("BulkFaxDelete").CollectionParameter<int>("ids").NonNullable();
    }

    /// <summary>
    /// Builds the whole model. Every helper adds to the same builder, so order only matters where
    /// two calls configure the same type or name. GetEdmModel at the end turns the configuration
    /// into an immutable model.
    /// </summary>
    internal static IEdmModel GetXAPIEdmModelV1(Microsoft.OData.ModelBuilder.IAssemblyResolver resolver)
    {
        var builder = new ODataConventionModelBuilder(resolver);
        // Default namespace for the operations declared here; it is the Pbx qualifier required in
        // URLs by the routing options in AddXAPI.
        builder.Namespace = "Pbx";
        // Call flow scripts get a set with no renamed type and no operations.
        builder.EntitySet<XCallFlowScript>("CallFlowScripts");
        builder.AddIvrs();
        builder.AddBlackListNumbers();
        builder.AddBlocklist();
        builder.AddRingGroups();
        builder.AddContacts();
        builder.AddQueues();
        builder.AddUsers();
        builder.AddPhoneTemplates();
        builder.AddTrunkTemplates();
        builder.AddRecordings();
        builder.AddDirectories();
        builder.AddGroups();
        builder.AddOutboundRules();
        builder.AddParameters();
        builder.AddDnProperties();
        builder.AddPeers();
        builder.AddTrunks();
        builder.AddInboundRules();
        builder.AddCountries();
        builder.AddFxs();
        builder.AddLicenseStatus();
        builder.AddPromptSets();
        builder.AddCustomPrompts();
        builder.AddTenantProperties();
        builder.AddFxsTemplates();
        builder.AddWeblinks();
        builder.AddUpdates();
        builder.AddParkings();
        builder.AddBackups();
        builder.AddGlobalProperties();
        builder.AddSBCs();
        builder.AddFxsRegistars();
        builder.AddCallFlow();
        builder.AddServicePrincipals();
        builder.AddCrmTemplates();
        builder.AddNetworkSettings();
        builder.AddCDRSettings();
        builder.AddCallCosts();
        builder.AddPhoneLogos();
        builder.AddActiveCalls();
        builder.AddEventLogs();
        builder.AddServices();
        builder.AddFirewallState();
        builder.AddMicrosoft365Integration();
        builder.AddOffice365TeamsIntegration();
        builder.AddVoicemailSettings();
        builder.AddConferenceSettings();
        builder.AddNotificationSettings();
        builder.AddEmailTemplates();
        builder.AddHotelServices();
        builder.AddFirmware();
        builder.AddSystemStatus();
        builder.AddPlaylists();
        builder.AddFaxServerSettings();
        builder.AddFax();
        builder.AddCrmIntegration();
        builder.AddDidNumbers();
        builder.AddActivityLog();
        builder.AddMyTokens();
        builder.AddRemoteStorage();
        builder.AddEmergencyGeoLocations();
        // Lets the reports builder add its own sets and operations to the same builder before the
        // model is built.
        XAPIReportsBuilder.AddReports(builder);
        // Unbound actions published at the root, for example POST xapi/v1/PurgeCalls with an
        // XPurgeSettings body under period.
        builder.Action("PurgeCalls").Parameter<XPurgeSettings>("period").NonNullable();
        builder.Action("PurgeChats").Parameter<XPurgeSettings>("period").NonNullable();
        builder.Action("PurgeAllLogs");

        // Renames types that have no helper of their own and are reached only through other types.
        builder.EntityType<XUserGroup>().Name = "UserGroup";
        builder.EntityType<XCodec>().Name = "Codec";
        builder.EntityType<XVoipProvider>().Name = "VoipProvider";
        builder.EntityType<XDefs>().Name = "Defs";
        builder.EntityType<XTimeZone>().Name = "TimeZone";
        builder.ComplexType<XGateway>().Name = "Gateway";
        builder.ComplexType<XPhoneSettings>().Name = "PhoneSettings";
        builder.EntitySet<XDeviceInfo>("DeviceInfos");
        // Bound to one device. reprovision may be omitted, while userId is required.
        var provision = builder.EntityType<XDeviceInfo>().Action("Provision");
        provision.Parameter<bool>("reprovision").Optional();
        provision.Parameter<int>("userId").NonNullable();

        builder.EntitySet<XSipDevice>("SipDevices");
        // Bound to one SIP device, with a required firmwareId string.
        builder.EntityType<XSipDevice>().Action("PushFirmware").Parameter<string>("firmwareId").NonNullable();

        builder.EntityType<XGatewayParameter>().Name = "GatewayParameter";
        builder.EntityType<XGatewayParameterValue>().Name = "GatewayParameterValue";

        // MyUser reuses XUser, so every operation bound to a single user also applies to this
        // singleton.
        builder.Singleton<XUser>("MyUser");
        builder.EntityType<XGreeting>().Name = "Greeting";
        builder.ComplexType<XGreetingFile>().Name = "GreetingFile";

        builder.EntitySet<XNetworkInterface>("NetworkInterfaces");
        // The XGroup configuration is the one renamed Group in AddGroups. These four operations
        // bind to a single group, so they apply to the MyGroup singleton and to Groups(id) alike.
        var group = builder.EntityType<XGroup>();
        builder.Singleton<XGroup>("MyGroup");
        group.Action("ReplaceMyGroupLicenseKey").Parameter<string>("licenseKey").NonNullable();
        group.Action("LinkMyGroupPartner").Parameter<string>("resellerId").NonNullable();
        group.Action("UnlinkMyGroupPartner");
        var partnerInfo = group.Function("GetMyGroupPartnerInfo");
        partnerInfo.Parameter<string>("resellerId").NonNullable();
        partnerInfo.Returns<XResellerInfo>().NonNullable();

        // XDefs is renamed Defs above and published as a singleton of the same name.
        var defs = builder.EntityType<XDefs>();
        builder.Singleton<XDefs>("Defs");
        defs.Function("GetSystemParameters").Returns<XSystemParameters>().NonNullable();
        // Action, so the ids list travels in the body. It returns SetRouteRequest items, the same
        // type Trunks SetRoutes accepts.
        var getRoutes = defs.Action("GetRoutes");
        getRoutes.CollectionParameter<int>("ids").NonNullable();
        getRoutes.ReturnsCollection<SetRouteRequest>().NonNullable();
        defs.Function("HasSystemOwner").Returns<bool>().NonNullable();
        // Declares the singleton and binds GetGoogleUsers to its type in one chain. The options
        // parameter is nullable.
        builder.Singleton<XGoogleSettings>("GoogleSettings").EntityType.Action("GetGoogleUsers").Returns<XExternalAccountsPage>().NonNullable().Parameter<XUsersRequestOptions>("options");

        // Settings singletons with no operations. Each is read and updated through its own path,
        // such as xapi/v1/OfficeHours.
        builder.Singleton<XConsoleRestrictions>("ConsoleRestrictions");
        builder.Singleton<XMusicOnHoldSettings>("MusicOnHoldSettings");
        builder.Singleton<XCodecsSettings>("CodecsSettings");
        builder.Singleton<XGeneralSettingsForApps>("GeneralSettingsForApps");
        builder.Singleton<XGeneralSettingsForPbx>("GeneralSettingsForPbx");
        builder.Singleton<XCallParkingSettings>("CallParkingSettings");
        builder.Singleton<XDialCodeSettings>("DialCodeSettings");
        builder.Singleton<XE164Settings>("E164Settings");
        builder.Singleton<XCountryCodes>("CountryCodes");
        builder.Singleton<XSecureSipSettings>("SecureSipSettings");
        builder.Singleton<XPhonesSettings>("PhonesSettings");
        builder.Singleton<XOfficeHours>("OfficeHours");
        builder.Singleton<XPhoneBookSettings>("PhoneBookSettings");
        // Its enum values go by the names its controller writes, not by the first names 002 declares for the same values.
        builder.EnumType<TypeOfPhoneBookResolving>().Member(TypeOfPhoneBookResolving.Disabled).Name = nameof(TypeOfPhoneBookResolving.Disabled);
        builder.EnumType<TypeOfPhoneBookResolving>().Member(TypeOfPhoneBookResolving.Accurate).Name = nameof(TypeOfPhoneBookResolving.Accurate);
        builder.EnumType<TypeOfPhoneBookResolving>().Member(TypeOfPhoneBookResolving.PartialMatch).Name = nameof(TypeOfPhoneBookResolving.PartialMatch);
        builder.EnumType<TypeOfPhoneBookDisplay>().Member(TypeOfPhoneBookDisplay.FirstLast).Name = nameof(TypeOfPhoneBookDisplay.FirstLast);
        builder.EnumType<TypeOfPhoneBookDisplay>().Member(TypeOfPhoneBookDisplay.LastFirst).Name = nameof(TypeOfPhoneBookDisplay.LastFirst);
        builder.EnumType<TypeOfPhoneBookAddQueueName>().Member(TypeOfPhoneBookAddQueueName.Disabled).Name = nameof(TypeOfPhoneBookAddQueueName.Disabled);
        builder.Singleton<XEmergencyNotificationsSettings>("EmergencyNotificationsSettings");
        builder.Singleton<XCallTypesSettings>("CallTypesSettings");
        builder.Singleton<XLoggingSettings>("LoggingSettings");
        builder.Singleton<XChatLogSettings>("ChatLogSettings");
        builder.Singleton<XAntiHackingSettings>("AntiHackingSettings");

        // Materializes every accumulated registration into the EDM model. Configuration conflicts
        // surface here, as exceptions while the options are being set up.
        return builder.GetEdmModel();
    }

    private static void AddCrmIntegration(this ODataConventionModelBuilder builder)
    {
        var crm = builder.EntityType<XCrmIntegration>();
        builder.Singleton<XCrmIntegration>("CrmIntegration");
        // Posts a required number and gets back a non-null XCrmTestResult.
        var test = crm.Action("Test");
        test.Parameter<string>("number").NonNullable();
        test.Returns<XCrmTestResult>().NonNullable();
        crm.Action("DeleteCrmContacts");
        // Takes an XOauthStateParam under state and returns a non-null XOauthState.
        var setOAuthState = crm.Action("SetOAuthState");
        setOAuthState.Parameter<XOauthStateParam>("state").NonNullable();
        setOAuthState.Returns<XOauthState>().NonNullable();
        // variable goes in the URL. The XCrmChoice return is nullable, and the same holds for
        // GetCrmTemplateSource below.
        var getOAuth = crm.Function("GetOAuth");
        getOAuth.Parameter<string>("variable").NonNullable();
        getOAuth.Returns<XCrmChoice>();
        var templateSource = crm.Function("GetCrmTemplateSource");
        templateSource.Parameter<string>("name").NonNullable();
        templateSource.Returns<XCrmTemplateSource>();
    }

    private static void AddActivityLog(this ODataConventionModelBuilder builder)
    {
        var log = builder.EntityType<XActivityLogEvent>();
        log.Name = "ActivityLogEvent";
        builder.EntitySet<XActivityLogEvent>("ActivityLog");
        log.Collection.Function("GetFilter").Returns<XActivityLogsFilter>().NonNullable();
        log.Collection.Action("PurgeLogs");
        // None of these parameters is marked non-null, so the string filters accept null.
        // startDate, endDate, top and skip are value types.
        var method = log.Collection.Function("GetLogs").ReturnsCollectionFromEntitySet<XActivityLogEvent>("ActivityLog").NonNullable();
        method.Parameter<DateTimeOffset>("startDate");
        method.Parameter<DateTimeOffset>("endDate");
        method.Parameter<string>("extension");
        method.Parameter<string>("call");
        method.Parameter<string>("search");
        method.Parameter<string>("severity");
        method.Parameter<int>("top");
        method.Parameter<int>("skip");
    }

    private static void AddEmergencyGeoLocations(this ODataConventionModelBuilder builder)
    {
        var geoLocations = builder.EntityType<XEmergencyGeoLocation>();
        builder.EntitySet<XEmergencyGeoLocation>("EmergencyGeoLocations");
        // Replaces locations in bulk. The collection is both Required and non-null, so the body
        // must carry a locations array.
        geoLocations.Collection.Action("Update").Returns<IActionResult>().CollectionParameter<XEmergencyGeoLocation>("locations").Required().NonNullable();
        var trunkGeoLocation = builder.EntityType<XEmergencyGeoTrunkLocation>();
        trunkGeoLocation.Name = "EmergencyGeoTrunkLocation";
        // Automatic expansion adds the Location navigation to every trunk location response, even
        // when the client sends no $expand.
        trunkGeoLocation.Expand(SelectExpandType.Automatic, "Location");
    }
}
