/*
 * Builds the admin API's user models from the phone system's extensions. It reads each extension's
 * own settings, desk phones with their template-driven network options and provisioning links,
 * forwarding profiles and routing, greetings, group membership and emergency location. The public
 * entry points collect the valid emergency location IDs once and pass them down. The main
 * converter applies expansions only to navigation properties named in the expanded list and stores
 * the result in the shared users cache. Phone, forwarding and routing data go through private
 * helpers that read template options or hand destinations to the injected destination reader.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Services;
using XAPI.Tenants;
using _BRIVOLIA.SBC;
using ConfigurationManagementModel;
using ExtensionUtils;
using System.Linq;
using XAPI.Extensions;
using GenericUtilsNet;
using Integration.Microsoft365.Extensions;
using Integration.Google.Workspace.UserSync;
using ExtensionUtils.Tenants;

namespace XAPI.Wizards;

partial class UsersReaderService : IReaderService<Extension, XUser>
{
    private IPhoneSystem _phoneSystem;
    private ISbcService _sbcService;
    /// <summary>
    /// Source of extensions for the list query; its ConvertAll runs the converter once per
    /// extension.
    /// </summary>
    private ITenant _tenant;
    private IModelConverter<Extension, XUser> _userConv;
    /// <summary>
    /// Shared cache of converted users keyed by extension ID; the main converter reads and fills
    /// it.
    /// </summary>
    private UsersCache _usersCache;
    private IReaderService<Destination, XDestination> _destReader;
    private MembershipService _membershipService;
    private EmergencyGeoLocationsService _emergencyGeoLocations;
    private IPhoneTemplates _templates;

    /// <summary>
    /// The parameters share their names with the fields, so each assignment needs the explicit this
    /// qualifier to reach the field rather than the parameter.
    /// </summary>
    public UsersReaderService(IPhoneSystem _phoneSystem, ISbcService sbcService, ITenant _tenant, IModelConverter<Extension, XUser> _userConv, UsersCache _usersCache, IReaderService<Destination, XDestination> _destReader, MembershipService _membershipService, EmergencyGeoLocationsService _emergencyGeoLocations, IPhoneTemplates _templates)
    {
        this._phoneSystem = _phoneSystem;
        this._sbcService = sbcService;
        this._tenant = _tenant;
        this._userConv = _userConv;
        this._usersCache = _usersCache;
        this._destReader = _destReader;
        this._membershipService = _membershipService;
        this._emergencyGeoLocations = _emergencyGeoLocations;
        this._templates = _templates;
    }

    /// <summary>
    /// Reads the OData $select/$expand clause only when the query has one, so a plain query passes
    /// a null clause on.
    /// </summary>
    public IEnumerable<XUser> Get(ODataQueryOptions<XUser> queryOptions)
    {
        var expand = queryOptions.SelectExpand?.SelectExpandClause;
        // The location IDs are fetched once for the whole list, not once per user.
        string[] existingLocations = GetExistingGeoLocations();

        // Passes false as the third argument; the single-user ToXAPI below passes true.
        return _tenant.ConvertAll<Extension, XUser>(ext => ToXAPI(ext, expand, false, existingLocations));
    }

    /// <summary>
    /// Keeps every enum flag that shares at least one bit with props; for example, if props has
    /// bits 1 and 4 set, any flag containing bit 1 or bit 4 is returned. A props of 0 gives an
    /// empty array.
    /// </summary>
    static OfficeHoursBits[] GetOfficeHoursProps(int props)
    {
        return Enum.GetValues<OfficeHoursBits>().Where(flag => ((int)flag & props) != 0).ToArray();
    }

    /// <summary>
    /// LLDP counts as configurable only when the device's template declares a boolean option named
    /// "lldpvalue". With no template or no such option, the default object comes back
    /// unconfigurable.
    /// </summary>
    private static XPhoneLldpInfo GetPhoneLldpInfo(LocalPhoneDevice phoneDevice, PhoneTemplate template)
    {
        BoolOption lldpOption = template?.LldpOptions.FirstOrDefault(o => o.Name == "lldpvalue") as BoolOption;
        
        XPhoneLldpInfo value = new XPhoneLldpInfo();

        if (lldpOption != null)
        {
            value.Configurable = true;
            
            // A missing or unparsable stored value falls back to the template's default. A null
            // device also falls back, because the null-conditional call yields null and TryParse
            // then fails.
            if (bool.TryParse(phoneDevice?.GetLldpOptionValue(lldpOption), out bool val))
            {
                value.Value = val;
            }
            else
            {
                value.Value = lldpOption.Default;
            }
        }

        return value;
    }

    /// <summary>
    /// Each VLAN type's integer value picks a row of three option names: enabled flag, VLAN ID and
    /// priority. Type 0 uses the first row and type 1 the second; any other value throws
    /// IndexOutOfRangeException when the row is indexed.
    /// </summary>
    private static XPhoneDeviceVlanInfo GetPhoneVlanInfo(PhoneDeviceVlanType type, LocalPhoneDevice phoneDevice, PhoneTemplate template)
    {
        string[][] _vlanParameterNames = { new string[] { "vlanwanport", "vlanwanid", "vlanwanpriority" }, new string[] { "vlanpcport", "vlanpcid", "vlanpcpriority" } };

        int typ = (int)type;

        BoolOption enabledOption = template?.DynamicOptions.FirstOrDefault(o => o.Name == _vlanParameterNames[typ][0]) as BoolOption;
        IntOption idOption = template?.DynamicOptions.FirstOrDefault(o => o.Name == _vlanParameterNames[typ][1]) as IntOption;
        IntOption priorityOption = template?.DynamicOptions.FirstOrDefault(o => o.Name == _vlanParameterNames[typ][2]) as IntOption;

        // Starts unconfigurable, so a template lacking the enabled option leaves Enabled at its
        // default even if ID or priority options exist.
        var value = new XPhoneDeviceVlanInfo { Type = type, Configurable = false };

        if (enabledOption != null)
        {
            value.Configurable = true;

            if (bool.TryParse(phoneDevice?.GetDynamicOptionValue(enabledOption), out bool enabled))
            {
                value.Enabled = enabled;
            }
            else
            {
                value.Enabled = enabledOption.Default;
            }
        }

        // The ID and priority blocks run on their own, so a template may expose the ID and its
        // range without the enabled flag. As with LLDP, a value that fails to parse falls back to
        // the option default.
        if (idOption != null)
        {
            if (int.TryParse(phoneDevice?.GetDynamicOptionValue(idOption), out int id))
            {
                value.VlanId = id;
            }
            else
            {
                value.VlanId = idOption.Default;
            }

            // The option's allowed range is copied so the client can check input against it.
            value.VlanIdMin = idOption.MinValue;
            value.VlanIdMax = idOption.MaxValue;
        }

        if (priorityOption != null)
        {
            value.PriorityConfigurable = true;

            if (int.TryParse(phoneDevice?.GetDynamicOptionValue(priorityOption), out int priority))
            {
                value.Priority = priority;
            }
            else
            {
                value.Priority = priorityOption.Default;
            }

            value.PriorityMin = priorityOption.MinValue;
            value.PriorityMax = priorityOption.MaxValue;
        }

        return value;
    }

    /// <summary>
    /// Turns each queue-to-ringtone pair into its own entry; an empty dictionary gives an empty
    /// array.
    /// </summary>
    private static XCustomQueueRingtone[] QueueRingtoneToXAPI(Dictionary<string, string> ringtoneObj) {
        return ringtoneObj.Select(val => new XCustomQueueRingtone { Queue = val.Key, Ringtone = val.Value }).ToArray();
    }

    /// <summary>
    /// Combines the stored device data, the device's local settings wrapper and its phone template.
    /// With no matching template, the model info is null, the logo is not customizable and the
    /// allowed logo extensions are empty.
    /// </summary>
    XPhone ToXAPI(PhoneDevice phoneDevice)
    {
        LocalPhoneDevice dev = LocalPhoneDevice.GetPhoneDevice(phoneDevice);
        PhoneTemplate deviceTemplate = _templates.GetPhoneTemplateOfDevice(phoneDevice);
        ModelInfo modelInfo = deviceTemplate?.ModelInformation;

        bool isLogoCustomizable = modelInfo?.IsLogoCustomizable ?? false;
        string logoDescription = null;
        // The logo description is built only for customizable models, for example "Format png,
        // bmp, width 320, height 240, bitdepth 16".
        if (isLogoCustomizable && modelInfo != null)
            logoDescription ??= $"Format {string.Join(", ", modelInfo.LogoFileExtensionAllowed)}, width {modelInfo.LogoWidth}, height {modelInfo.LogoHeight}, bitdepth {modelInfo.BitDepth}";

        // This system-wide parameter is read once per phone and copied into each phone's settings.
        bool allowMultiQueueRingtones = _phoneSystem.GetParameter(ParameterDefinitions.AllowMultiQueueRingtones);

        XPhone res = new XPhone
        {
            Id = phoneDevice.ID,
            TemplateName = phoneDevice.TemplateFilename,
            Name = phoneDevice.ProvisioningFilename2,
            MacAddress = phoneDevice.MAC,
            Interface = phoneDevice.Interface,
            ProvisioningLinkExt = GetProvisioningLink(phoneDevice, dev.Secret, false),
            ProvisioningLinkLocal = GetProvisioningLink(phoneDevice, dev.Secret, true),
            Settings = new XPhoneSettings
            {
                Codecs = dev.Codecs.Values.Select(codec => codec.DisplayText).ToArray(),
                CustomLogo = isLogoCustomizable ? dev.CustomLogoFile ?? "BRIVOLIALogo" : null,
                LogoFileExtensionAllowed = modelInfo?.LogoFileExtensionAllowed ?? Array.Empty<string>(),
                LogoDescription = logoDescription,
                IsLogoCustomizable = isLogoCustomizable,
                Firmware = dev.Firmware,
                FirmwareLang = dev.FirmwareLang,
                LocalRTPPortEnd = dev.LocalRTPPortEnd,
                LocalRTPPortStart = dev.LocalRTPPortStart,
                LocalSipPort = dev.LocalSipPort,
                OwnBlfs = dev.OwnBlfs,
                PhoneLanguage = dev.PhoneLanguage,
                TimeZone = dev.TimeZone,
                SbcName = !string.IsNullOrWhiteSpace(dev.SbcName) && _sbcService.Entries.Any(sbc => sbc.Name == dev.SbcName) ? dev.SbcName : null,
                ProvisionExtendedData = dev.ProvisionExtendedData,
                ProvisionType = dev.ProvisionType,
                RemoteSpmHost = dev.RemoteSpmHost,
                RemoteSpmPort = dev.RemoteSpmPort,
                XferType = dev.XferType,
                LlDpInfo = GetPhoneLldpInfo(dev, deviceTemplate),
                VlanInfos = Enum.GetValues<PhoneDeviceVlanType>().OfType<PhoneDeviceVlanType>()
                    .Select(t => GetPhoneVlanInfo(t, dev, deviceTemplate)).ToArray(),
                RingTone = dev.RingTone,
                QueueRingTone = dev.QueueRingTone,
                DateFormat = dev.DateFormat,
                TimeFormat = dev.TimeFormat,
                PowerLed = dev.PowerLed,
                Backlight = dev.Backlight,
                ScreenSaver = dev.ScreenSaver,
                Srtp = dev.Srtp,
                Secret = dev.Secret,
                IsSBC = dev.IsSBC,
                AllowCustomQueueRingtones = allowMultiQueueRingtones,
                CustomQueueRingtones = QueueRingtoneToXAPI(dev.CustomQueueRingtones)
            }
        };

        return res;
    }

    /// <summary>
    /// Local links use the local provisioning type and all others the remote secure one. SSL is
    /// used only when the template matching the device's template filename allows it. With no
    /// matching template, SSL provisioning is off.
    /// </summary>
    private string GetProvisioningLink(PhoneDevice phoneDevice, string secret, bool local = false) {
        ProvType provType = local ? ProvType.Local : ProvType.RemoteSecure;
        PhoneTemplate phoneTemplate = _templates.TemplateFiles.FirstOrDefault(f => f.TemplateFilename == phoneDevice.TemplateFilename);

        string link = TemplatesFactory.GetProvLink(_phoneSystem, provType, phoneTemplate?.AllowSslProvisioning ?? false, phoneDevice.Interface);

        // An empty device secret is replaced by the system's provisioning subdirectory, so the
        // link always ends in a path segment.
        if (string.IsNullOrEmpty(secret))
            secret = TemplatesFactory.GetProvSubDir(_phoneSystem);
        // Devices whose provisioning filename starts with this prefix, in any letter case, get an
        // extra per-MAC config path, with the {mac} placeholder left for the phone to fill in.
        if (phoneDevice.ProvisioningFilename2.StartsWith("snom", StringComparison.OrdinalIgnoreCase))
            secret += "/cfg{mac}";

        return TemplatesFactory.UriCombine(link, secret);
    }

    /// <summary>
    /// Single-user entry point. It reloads the emergency location list on every call and passes
    /// true where the list query passes false.
    /// </summary>
    public XUser ToXAPI(Extension ext, SelectExpandClause selectExpand = null)
    {
        string[] existingLocations = GetExistingGeoLocations();
        return ToXAPI(ext, selectExpand, true, existingLocations);
    }

    /// <summary>
    /// Expands what the $expand clause names among the user's expandable parts (groups, greetings,
    /// forwarding profiles and exceptions, phones), handing the Groups sub-clause on; a null
    /// clause expands none of them.
    /// </summary>
    public XUser ToXAPI(Extension ext, SelectExpandClause selectExpand, bool ignoreCache, string[] validEmergencyLocationIds)
    {
        string[] expandable = [nameof(XUser.Groups), nameof(XUser.Greetings), nameof(XUser.ForwardingProfiles), nameof(XUser.ForwardingExceptions), nameof(XUser.Phones)];
        var expanded = selectExpand == null ? [] : expandable.Where(name => selectExpand.GetExpandedPropExpanded(name) != null).ToArray();
        return ToXAPI(ext, expanded, selectExpand?.GetExpandedPropExpanded(nameof(XUser.Groups)), ignoreCache, validEmergencyLocationIds);
    }

    private string[] GetExistingGeoLocations()
    {
        return _emergencyGeoLocations.GetAllLocations().Select(l => l.Id).ToArray();
    }

    /// <summary>
    /// Calls the overload that takes a select/expand clause, passing null for that clause. It then
    /// uses the record with-expression to replace Groups on a copy, built from the group-rights
    /// flag. The object returned by the inner call is left as it was.
    /// </summary>
    public XUser ToXAPI(Extension ext, string[] expandedProps, bool groupRightsExpanded, bool ignoreCache, string[] validEmergencyLocationIds)
    {
        XUser res = ToXAPI(ext, expandedProps, null, ignoreCache, validEmergencyLocationIds);
        return res with { Groups = expandedProps.Contains(nameof(XUser.Groups)) ? _membershipService.ToXAPI(ext, groupRightsExpanded) : null };
    }

    /// <summary>
    /// Tags come from extension properties. The MS and Google tags need the value "1", while the
    /// Teams tag needs any non-empty Teams number. All three can apply, giving at most three tags.
    /// </summary>
    public XUser ToXAPI(Extension ext, string[] expandedProps, SelectExpandClause groupsExpand, bool ignoreCache, string[] validEmergencyLocationIds)
    {
        List<XUserTag> tags = new List<XUserTag>(3);	// Maximum number of tags
        if (ext.GetPropertyValue("AZURE_AD_USER") == "1")
           tags.Add(XUserTag.MS);
        if (!string.IsNullOrEmpty(ext.GetPropertyValue("TEAMS_NUMBER")))
            tags.Add(XUserTag.Teams);
        if (ext.GetPropertyValue("GW_USER") == "1")
           tags.Add(XUserTag.Google);

        // backend converter
        return _usersCache.GetOrAdd(ignoreCache ? 0 : ext.ID, x => _userConv.ToXAPI(new XUser
        {
            PromptSet = ext.GetProperty<string>(ConfigurationManagementModel.DNExtension.DnPromptSetFolder),
            SRTPMode = ext.SRTPMode,
            PbxDeliversAudio = ext.DeliverAudio,
            DeskphonePassword = ext.GetDeskphonePassword(),
            AuthPassword = ext.AuthPassword,
            MyPhoneAllowDeleteRecordings = ext.GetMyPhoneAllowDeleteRecording(),
            MyPhoneHideForwardings = ext.GetMyPhoneHideForwardings(),
            MyPhonePush = ext.GetMyPhonePush(),
            Enable2FA = ext.Is2FAEnabled(),
            Require2FA = ext.Is2FARequired(),
            MyPhoneShowRecordings = ext.GetMyPhoneShowRecordings(),
            RecordCalls = ext.RecordCalls,
            RecordExternalCallsOnly = ext.GetRecordExternalCallsOnly(),
            RecordEmailNotify = ext.GetRecordEmailNotify(),
            AllowOwnRecordings = ext.GetAllowOwnRecordings(),
            PrimaryGroupId = ext.GetPrimaryGroup()?.ID ?? -1,
            OfficeHoursProps = GetOfficeHoursProps(ext.GetExtensionOfficeHoursProperties()),

            Hours = ext.Hours.ToXAPI(),
            BreakTime = ext.BreakTime.ToXAPI(),

            ClickToCallId = ext.GetProperty<string>(ConfigurationManagementModel.DNExtension.DnCallUsFriendlyName),
            WebMeetingFriendlyName = ext.GetProperty<string>(ConfigurationManagementModel.DNExtension.DnWebMeetingFriendlyName),
            WebMeetingApproveParticipants = ext.GetProperty<bool>(ConfigurationManagementModel.DNExtension.ExtensionWebMeetingModerateParticipants),
            CallUsRequirement = ext.GetLiveChatAuthenthication(),
            CallUsEnablePhone = ext.GetProperty<bool>(ConfigurationManagementModel.DNExtension.DnCallUsEnablePhone),
            CallUsEnableChat = ext.GetProperty<bool>(ConfigurationManagementModel.DNExtension.DnCallUsEnableChat),
            CallUsEnableVideo = ext.GetProperty<bool>(ConfigurationManagementModel.DNExtension.DnCallUsEnableVideo),

            Language = ext.GetLanguageOverride(),
            SendEmailMissedCalls = ext.GetSendEmailMissedCalls(),
            Mobile = ext.GetMobileNumber(),
            ContactImage = ext.ContactImage,
            
            // VoiceMail
            VMEnabled = ext.VMEnabled,
            VMEmailOptions = ext.VMEmailOptions,
            VMPIN = ext.VMPIN,
            VMPlayCallerID = ext.VMPlayCallerID,
            VMPlayMsgDateTime = ext.VMPlayMsgDateTime,
            VMDisablePinAuth = !ext.GetVMPinEnabled(_phoneSystem),

            // BLF
            Blfs = ext.GetBLFConfigurationAsString(),

            // HideInPhonebook
            HideInPhonebook = ext.GetHideInPhonebook(),

            PinProtected = ext.GetPinProtected(),
            PinProtectTimeout = ext.GetPinProtectTimeout(),
            CallScreening = ext.GetCallScreening(),
            AllowLanOnly = ext.GetAllowLanOnly(),

            MS365CalendarEnabled = ext.IsCalendarSyncEnabled(),
            MS365ContactsEnabled = ext.IsContactSyncEnabled(),
            MS365SignInEnabled = ext.IsSSOEnabled(),
            GoogleContactsEnabled = ext.IsGoogleContactSyncEnabled(),
            GoogleCalendarEnabled = ext.IsGoogleCalendarSyncEnabled(),
            GoogleSignInEnabled = ext.IsGoogleSSOEnabled(),
            MS365TeamsEnabled = ext.IsTeamsSyncEnabled(),

            EnableHotdesking = ext.GetAllowToUseHotdesking(),
            HotdeskingAssignment = ext.GetHotdeskingAssignment(),

            EmergencyAdditionalInfo = ext.GetProperty<string>(ConfigurationManagementModel.DNExtension.ExtensionEmergencyAdditionalInfoUser),

            QueueStatus = ext.QueueStatus,

            TranscriptionMode = (XTranscriptionType)ext.GetTranscriptionMode()

        }, ext) with
        {
            CurrentProfileName = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride?.Name : ext.CurrentProfile?.Name,
            DisplayName = ext.GetName(),
            Tags = tags.ToArray(),
            Greetings = expandedProps.Contains(nameof(XUser.Greetings)) ? ToXAPIGreetings(ext) : null,
            ForwardingProfiles = expandedProps.Contains(nameof(XUser.ForwardingProfiles)) ? ext.FwdProfiles.Select(ToXAPIFwdProfile).ToArray() : null,
            IsRegistered = ext.IsRegistered,
            Phones = expandedProps.Contains(nameof(XUser.Phones)) ? ext.PhoneDevices.Select(ToXAPI).ToArray() : null,
            Groups = expandedProps.Contains(nameof(XUser.Groups)) ? _membershipService.ToXAPI(ext, groupsExpand) : null,
            ForwardingExceptions = expandedProps.Contains(nameof(XUser.ForwardingExceptions)) ? ext.ForwardingRules.Select(ToXAPIExtensionRule).ToArray() : null,
            EmergencyLocationId = GetEmergencyLocationId(ext, validEmergencyLocationIds)
        });
    }

    /// <summary>
    /// Returns an empty string when the stored ID is missing or not in the known list. A null list
    /// skips the membership check, so any non-empty stored ID passes.
    /// </summary>
    private static string GetEmergencyLocationId(Extension ext, string[] validIds)
    {
        string locationId = ext.GetProperty<string>(ConfigurationManagementModel.DNExtension.ExtensionEmergencyLocationId);
        if (string.IsNullOrEmpty(locationId) || (validIds != null && !validIds.Contains(locationId)))
            return string.Empty;

        return locationId;
    }

    /// <summary>
    /// Loads the greetings from the extension's greetings path on every call; nothing is cached.
    /// Each greeting's file name is looked up by its type.
    /// </summary>
    private XGreeting[] ToXAPIGreetings(Extension ext)
    {
        List<XGreeting> greetings = new List<XGreeting>();
        ExtensionGreetings extGreetings = new ExtensionGreetings(CustomProperties.GetGreetingsPath(_phoneSystem, ext.Number));
        extGreetings.Load();

        foreach (Greeting g in extGreetings.Greetings)
        {
            greetings.Add(new XGreeting
            {
                DisplayName = Greeting.GetProfileName(g.Type),
                Type = g.Type,
                Filename = extGreetings.GetGreetingFileName(g.Type)
            });
        }

        return greetings.ToArray();
    }

    /// <summary>
    /// AcceptMultipleCalls is true only for synchronous busy detection. OfficeHoursAutoQueueLogOut
    /// is true whenever ForceQueueStatus is anything other than -1.
    /// </summary>
    private XForwardingProfile ToXAPIFwdProfile(FwdProfile fwdProfile)
    {
        return new XForwardingProfile
        {
            Name = fwdProfile.Name,
            CustomName = fwdProfile.CustomName,
            CustomMessage = fwdProfile.CustomMessage,
            RingMyMobile = fwdProfile.RingMyMobile,
            AcceptMultipleCalls = fwdProfile.BusyDetection == BusyDetectionType.synchronous,
            OfficeHoursAutoQueueLogOut = fwdProfile.ForceQueueStatus != -1,
            BlockPushCalls = fwdProfile.BlockPushCalls,
            DisableRingGroupCalls = fwdProfile.DisableRingGroupCalls,
            NoAnswerTimeout = fwdProfile.NoAnswerTimeout,
            AvailableRoute = ToXAPIAvailableRouting(fwdProfile.AvailableRoute),
            AwayRoute = ToXAPIAwayRouting(fwdProfile.AwayRoute)
        };
    }

    /// <summary>
    /// A null routing gives null. Each of the three conditions maps its InternalInactive flag to
    /// the AllCalls boolean, its Internal destination to the internal field and its AllCalls
    /// destination to the external field.
    /// </summary>
    private XAvailableRouting ToXAPIAvailableRouting(AvailableRouting availableRouting)
    {
        if (availableRouting == null)
            return null;

        return new XAvailableRouting
        {
            NoAnswerAllCalls = availableRouting.NoAnswer.InternalInactive,
            NoAnswerInternal = _destReader.ToXAPI(availableRouting.NoAnswer.Internal),
            NoAnswerExternal = _destReader.ToXAPI(availableRouting.NoAnswer.AllCalls),
            BusyAllCalls = availableRouting.Busy.InternalInactive,
            BusyInternal = _destReader.ToXAPI(availableRouting.Busy.Internal),
            BusyExternal = _destReader.ToXAPI(availableRouting.Busy.AllCalls),
            NotRegisteredAllCalls = availableRouting.NotRegistered.InternalInactive,
            NotRegisteredInternal = _destReader.ToXAPI(availableRouting.NotRegistered.Internal),
            NotRegisteredExternal = _destReader.ToXAPI(availableRouting.NotRegistered.AllCalls)
        };
    }

    /// <summary>
    /// A null routing gives null. For internal and external callers alike, the OutOfHoursInactive
    /// flag becomes the AllHours boolean and the AllHours destination becomes the target.
    /// </summary>
    private XAwayRouting ToXAPIAwayRouting(AwayRouting awayRouting)
    {
        if (awayRouting == null)
            return null;

        return new XAwayRouting
        {
            AllHoursInternal = awayRouting.Internal.OutOfHoursInactive,
            Internal = _destReader.ToXAPI(awayRouting.Internal.AllHours),
            AllHoursExternal = awayRouting.External.OutOfHoursInactive,
            External = _destReader.ToXAPI(awayRouting.External.AllHours)
        };
    }

    /// <summary>
    /// A forwarding exception matches on the rule's Data value as caller ID. It forwards to the
    /// converted destination during the rule's hours.
    /// </summary>
    private XExtensionRule ToXAPIExtensionRule(ExtensionRule extensionRule)
    {
        return new XExtensionRule
        {
            CallerId = extensionRule.Data,
            Destination = _destReader.ToXAPI(extensionRule.Forward),
            Hours = extensionRule.Hours.ToXAPI()
        };
    }
}
