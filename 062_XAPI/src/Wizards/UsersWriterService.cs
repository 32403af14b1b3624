/*
 * Applies a partly filled user model to a phone system extension. Each non-null field is written,
 * and null fields leave the extension as it is. ToPhoneSystem runs the generic converter first. It
 * then passes phones, groups, forwarding profiles and forwarding exceptions to private helpers,
 * each given its own ModelStack branch so that errors are reported under the matching field path.
 * Validation problems are added to the stack instead of being thrown, so processing usually goes
 * on past a bad field. Phone handling can create SBC devices at once, and the delegate it returns
 * deletes the SBCs created during that call.
 */
namespace XAPI.Wizards;

using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.SBC;
using _BRIVOLIA.UserData;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using ExtensionUtils.Tenants;
using Integration.Google.Workspace.UserSync;
using Integration.Microsoft365.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using QuareZa;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using DNEx = ConfigurationManagementModel.DNExtension;
using XAPI.Services;

/// <summary>
/// Implements IWriterService for the Extension and XUser pair. All fields are read-only injected
/// services, so each call works only on the extension, model and ModelStack passed to it.
/// </summary>
class UsersWriterService : IWriterService<Extension, XUser>
{
    /// <summary>
    /// Upper bound on the phones an extension keeps after a change: existing devices, minus those
    /// removed, plus the new ones. It is checked only when the request adds at least one phone, so
    /// an extension already over the limit can still be edited or trimmed.
    /// </summary>
    private const int MAX_PHONES_PER_EXTENSION = 100;

    private readonly IChangePasswordService _changePasswordService;
    private readonly ITenant _tenant;
    private readonly IModelConverter<Extension, XUser> _userConv;
    private readonly IPhoneSystem _phoneSystem;
    private readonly ISbcService _sbcService;
    private readonly IPhoneTemplates _phoneTemplates;
    private readonly IDestinationWriter _destWriter;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly MembershipService _membershipService;
    private readonly IMacAddressUniqueService _macAddressUniqueService;
    private readonly ILicenseService _license;

    public UsersWriterService(
        IChangePasswordService changePasswordService,
        ITenant _tenant,
        IModelConverter<Extension, XUser> _userConv,
        IPhoneSystem _phoneSystem,
        ISbcService _sbcService,
        IPhoneTemplates _phoneTemplates,
        IDestinationWriter _destWriter,
        IHttpContextAccessor httpContextAccessor,
        MembershipService _membershipService,
        IMacAddressUniqueService _macAddressUniqueService, 
        ILicenseService _license
      )
    {
        _changePasswordService = changePasswordService;
        this._tenant = _tenant;
        this._userConv = _userConv;
        this._phoneSystem = _phoneSystem;
        this._sbcService = _sbcService;
        this._phoneTemplates = _phoneTemplates;
        this._destWriter = _destWriter;
        _httpContextAccessor = httpContextAccessor;
        this._membershipService = _membershipService;
        this._macAddressUniqueService = _macAddressUniqueService;
        this._license = _license;
    }

    /// <summary>
    /// Writes every non-null field of the model onto the extension in a fixed order and returns the
    /// SBC rollback delegate from PhonesToPhoneSystem. It returns null when Phones is null or phone
    /// handling stopped before any device change. Validation errors go to state, and the remaining
    /// fields are still applied after an error.
    /// </summary>
    public Action? ToPhoneSystem(ModelStack state, Extension ext, XUser model)
    {
        _tenant.GetSelf();

        Action? aggregatedAction = null;

        // The converter runs before the explicit field handling below. If it and this method both
        // touch a field, the value written below is the one that remains.
        _userConv.ToPhoneSystem(ext, model);

        // Phones are handled before every other field. The delegate built there is kept unchanged
        // and returned at the end of the method.
        if (model.Phones is { } phones)
        {
            aggregatedAction = PhonesToPhoneSystem(state.Next(nameof(XUser.Phones)), ext, phones);
        }
        if (model.MyPhoneShowRecordings is { } myPhoneShowRecordings)
        {
            ext.SetMyPhoneShowRecordings(myPhoneShowRecordings);
        }
        if (model.MyPhoneAllowDeleteRecordings is { } myPhoneAllowDeleteRecordings)
        {
            ext.SetMyPhoneAllowDeleteRecording(myPhoneAllowDeleteRecordings);
        }
        if (model.MyPhoneHideForwardings is { } myPhoneHideForwardings)
        {
            ext.SetMyPhoneHideForwarding(myPhoneHideForwardings);
        }
        if (model.MyPhonePush is { } myPhonePush)
        {
            ext.SetMyPhonePush(myPhonePush);
        }
        if (model.Require2FA is { } require2FA)
        {
            ExtensionUtils.ExtensionExtensions.Set2FARequired(ext, require2FA);
        }
        if (model.SRTPMode is { } SRTPMode)
        {
            ext.SRTPMode = SRTPMode;
        }
        if (model.PbxDeliversAudio is { } deliverAudio)
        {
            ext.DeliverAudio = deliverAudio;
        }
        // Two-factor enabling can only be switched off through this path, and a value equal to the
        // current state is ignored. If current is true and requested is false, it is disabled. If
        // current is false and requested is true, XAPI_INVALID is reported and the extension is
        // left unchanged.
        if (model.Enable2FA is { } enable2FA)
        {
            var current2FAEnabled = ext.Is2FAEnabled();
            if (current2FAEnabled != enable2FA)
            {
                if (enable2FA)
                {
                    state.AddModelError(
                        nameof(XUser.Enable2FA), Messages.XAPI_INVALID);
                }
                else
                {
                    ExtensionUtils.ExtensionExtensions.Set2FAEnabled(ext, false);
                }
            }
        }
        if (model.RecordCalls is { } recordCalls)
        {
            ext.RecordCalls = recordCalls;
        }
        if (model.RecordExternalCallsOnly is { } recordExternalCallsOnly)
        {
            ext.SetRecordExternalCallsOnly(recordExternalCallsOnly);
        }
        if (model.RecordEmailNotify is { } recordEmailNotify)
        {
            ext.SetRecordEmailNotify(recordEmailNotify);
        }
        // Without an enterprise license, a false value is reported with XAPI_INVALID_LICENSE_TYPE
        // and the setting is left as stored. True is always written. On an enterprise license,
        // both values are written.
        if (model.AllowOwnRecordings is { } allowOwnRecordings)
        {
            if (!_license.IsEnterprise && !allowOwnRecordings)
            {
                state.AddModelError(nameof(XUser.AllowOwnRecordings),Messages.XAPI_INVALID_LICENSE_TYPE);
            }
            else
            { 
                ext.SetAllowOwnRecordings(allowOwnRecordings);
            }
        }
        if (model.DeskphonePassword is { } deskphonePassword)
        {
            ext.SetDeskphonePassword(deskphonePassword);
        }
        if (model.AuthPassword is { } authPassword) ext.AuthPassword = authPassword;
        // The password service is called only when ext.ValidateUserPassword rejects the supplied
        // value. The remote IP is taken from the current HTTP context, and Wait blocks this
        // request until the asynchronous change finishes.
        if (model.AccessPassword is { } accessPassword)
        {
            if (!ext.ValidateUserPassword(
               _phoneSystem, accessPassword))
            {
                _changePasswordService.SetPassword(
                        ext, accessPassword,
                        _httpContextAccessor.HttpContext.GetRemoteIp(),
                        CancellationToken.None)
                    .Wait();
            }
        }
        // The office-hours options are merged into one bit-flag integer by OR-ing their integer
        // values. For example, items whose values are 1 and 4 give 1 | 4 = 5. An empty array gives
        // 0, which clears every flag.
        if (model.OfficeHoursProps is { } officeHoursProps)
        {
            var officeHoursPropsFlags = officeHoursProps.Length > 0
                ? officeHoursProps.Aggregate(0, (acc, item) => acc | (int)item)
                : 0;
            ext.SetExtensionOfficeHoursProperties(officeHoursPropsFlags);
        }
        if (model.Mobile is { } mobile)
        {
            ext.SetMobileNumber(mobile);
        }
        // Only null skips this step. An empty string is still written as the location id.
        if (model.EmergencyLocationId != null)
        {
            ext.SetProperty(DNEx.ExtensionEmergencyLocationId, model.EmergencyLocationId);
        }
        // Two properties are kept: the user's raw text, and a derived value made of "loc=" plus
        // the URI-escaped text. For example, "Floor 2" becomes "loc=Floor%202". Blank or
        // whitespace-only text still stores the raw value but deletes the derived property.
        if (model.EmergencyAdditionalInfo != null)
        {
            ext.SetProperty(DNEx.ExtensionEmergencyAdditionalInfoUser, model.EmergencyAdditionalInfo);
            
            // DeleteProperty is reached through the DN type, so the extension is cast to DN before
            // the branch below.
            var dn = (DN) ext;
            if (string.IsNullOrWhiteSpace(model.EmergencyAdditionalInfo))
            {
                dn.DeleteProperty(DNEx.ExtensionEmergencyAdditionalInfo.Name);
            }
            else
            {
                ext.SetProperty(DNEx.ExtensionEmergencyAdditionalInfo, "loc=" + Uri.EscapeDataString(model.EmergencyAdditionalInfo));                   
            }
        }       
        if (model.PromptSet is {} promptSet)
        {
            ext.SetPromptSet(promptSet);
        }
        // Membership changes run before the primary-group check below, and that check reads
        // ext.GroupMembership.
        if (model.Groups is {} groups)
        {
            _membershipService.ToPhoneSystem(
                state.Next(nameof(XUser.Groups)), ext, groups);
        }
        // A PrimaryGroupId of -1 skips this step. Any other id must match a current membership
        // that IsPrimaryCandidate accepts. XAPI_NOT_FOUND is reported both when no membership has
        // that id and when the membership exists but is not a candidate.
        if (model.PrimaryGroupId is { } primaryGroupId &&
            primaryGroupId != -1)
        {
            var to = ext.GroupMembership.FirstOrDefault(
                group => group.Group.ID == primaryGroupId);
            if (to is not null &&
                to.IsPrimaryCandidate())
            {
                ((DN) ext).ResetPrimaryGroup(to.Group);
            }
            else
            {
                state.AddModelError(
                    nameof(XUser.PrimaryGroupId),
                    Messages.XAPI_NOT_FOUND);
            }
        }
        // Only profiles that already exist on the extension are changed. See
        // ForwardingProfilesToPhoneSystem.
        if (model.ForwardingProfiles is { } forwardingProfiles)
        {
            ForwardingProfilesToPhoneSystem(
                state.Next(nameof(XUser.ForwardingProfiles)), 
                ext,
                forwardingProfiles);
        }
        // The request replaces the extension's whole forwarding-rule list. Sending an empty array
        // removes every rule.
        if (model.ForwardingExceptions is { } forwardingExceptions)
        {
            ForwardingExceptionsToPhoneSystem(
                state.Next(nameof(XUser.ForwardingExceptions)),
                ext,
                forwardingExceptions);
        }
        if (model.Blfs is { } blfs)
        {
            ext.SetBLFConfigurationAsString(blfs);
        }
        if (model.Hours is {} hours)
        {
            ext.Hours = hours.ToPhoneSystem();
        }
        if (model.BreakTime is {} breakTime)
        {
            ext.BreakTime = breakTime.ToPhoneSystem();
        }
        if (model.WebMeetingFriendlyName is {} webMeetingFriendlyName)
        {
            ext.SetProperty(DNEx.DnWebMeetingFriendlyName, webMeetingFriendlyName);
        }
        if (model.WebMeetingApproveParticipants is {} externalsMedia)
        {
            ext.SetProperty(DNEx.ExtensionWebMeetingModerateParticipants, externalsMedia);
        }
        if (model.SendEmailMissedCalls is { } sendEmailMissedCalls)
        {
            ext.SetSendEmailMissedCalls(sendEmailMissedCalls);
        }
        if (model.Language is { } language)
        {
            ext.SetLanguageOverride(language);
        }
        if (model.HideInPhonebook is { } hideInPhonebook)
        {
            ((DN) ext).SetHideInPhonebook(hideInPhonebook);
        }
        // Unlike the fields around it, this call runs on every update with no null check on the
        // model.
        model.SetCallUsProperties(ext);
        if (model.VMEnabled is { } vmEnabled)
        {
            ext.VMEnabled = vmEnabled;
        }
        if (model.VMEmailOptions is { } vmEmailOptions)
        {
            ext.VMEmailOptions = vmEmailOptions;
        }
        if (model.VMPIN is { } vmPIN)
        {
            ext.VMPIN = vmPIN;
        }
        if (model.VMPlayCallerID is { } vmPlayCallerID)
        {
            ext.VMPlayCallerID = vmPlayCallerID;
        }
        if (model.VMPlayMsgDateTime is { } vmPlayMsgDateTime)
        {
            ext.VMPlayMsgDateTime = vmPlayMsgDateTime;
        }
        // The model holds the inverse of the extension flag, so VMDisablePinAuth true turns PIN
        // authentication off.
        if (model.VMDisablePinAuth is { } vmDisablePinAuth)
        {
            ext.SetVMPinEnabled(!vmDisablePinAuth);
        }
        if (model.PinProtected is { } pinProtected)
        {
            ext.SetPinProtected(pinProtected);
        }
        if (model.PinProtectTimeout is { } pinProtectTimeout)
        {
            ext.SetPinProtectTimeout(pinProtectTimeout);
        }
        if (model.CallScreening is { } callScreening)
        {
            ext.SetCallScreening(callScreening);
        }
        if (model.AllowLanOnly is { } allowLanOnly)
        {
            ext.SetAllowLanOnly(allowLanOnly);
        }
        if (model.MS365CalendarEnabled is { } ms365CalendarEnabled)
        {
            ext.SetMS365CalendarEnabled(ms365CalendarEnabled);
        }

        if (model.MS365SignInEnabled is { } ms365SignInEnabled)
        {
            ext.SetMS365SignInEnabled(ms365SignInEnabled);
        }

        if (model.MS365TeamsEnabled is { } ms365TeamsEnabled)
        {
            ext.SetMS365TeamsEnabled(ms365TeamsEnabled);
        }

        if (model.MS365ContactsEnabled is { } ms365ContactsEnabled)
        {
            ext.SetMS365ContactsEnabled(ms365ContactsEnabled);
        }

        if (model.GoogleSignInEnabled is { } googleSignInEnabled)
        {
            ext.SetGoogleSSOEnabled(googleSignInEnabled);
        }

        if (model.GoogleCalendarEnabled is { } googleCalendarEnabled)
        {
            ext.SetGoogleCalendarSyncEnabled(googleCalendarEnabled);
        }

        if (model.GoogleContactsEnabled is { } googleContactsEnabled)
        {
            ext.SetGoogleContactsSyncEnabled(googleContactsEnabled);
        }

        if (model.EnableHotdesking is { } enableHotdesking)
        {
            ext.SetAllowToUseHotdesking(enableHotdesking);
        }
        if (model.HotdeskingAssignment is { } hotdeskingAssignment)
        {
            ext.SetHotdeskingAssignment(hotdeskingAssignment);
        }
        if(model.TranscriptionMode is { } transcriptionMode)
        {
            ((DN)ext).SetTranscriptionMode((GenericUtilsNet.TranscribeLevel)transcriptionMode);
        }

        // Greetings are loaded from the extension's greetings path, edited in memory and saved
        // once after the loop. Null entries are skipped. An empty filename removes every greeting
        // of that type, and any other filename sets the file for the type. Types not named in the
        // request keep what was loaded.
        if (model.Greetings is { } greetings)
        {
            var extensionGreetings = new ExtensionGreetings(
                _phoneSystem.GetGreetingsPath(ext.Number));
            extensionGreetings.Load();
            foreach (var greeting in greetings)
            {
                if (greeting is null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(greeting.Filename))
                {
                    extensionGreetings.Greetings
                        .RemoveAll(g => g.Type == greeting.Type);
                    continue;
                }
                extensionGreetings.SetGreetingFileName(
                    greeting.Type, greeting.Filename);
            }
            extensionGreetings.Save();
        }
        // The profile is matched by exact, case-sensitive Name. An unknown name reports
        // XAPI_NOT_FOUND and leaves the current profile in place.
        if (model.CurrentProfileName is { } currentProfileName)
        {
            var foundProfile = ext.FwdProfiles.FirstOrDefault(
                profile => profile.Name == currentProfileName);

            if (foundProfile is null)
            {
                state.AddModelError(
                    nameof(XUser.CurrentProfileName),
                    Messages.XAPI_NOT_FOUND);
            }
            else
            {
                ext.CurrentProfile = foundProfile;
            }
        }

        // This is null when Phones was absent or phone handling stopped before changing devices.
        // Otherwise it is a delegate that deletes every SBC created during this call.
        return aggregatedAction;
    }

    /// <summary>
    /// Finds the template's LLDP option named "lldpvalue" as a BoolOption and stores info.Value in
    /// it. Nothing is written when the template is null, lacks that option, or defines it as
    /// another option class.
    /// </summary>
    private static void SetPhoneLldpInfo(
        LocalPhoneDevice phoneDevice,
        XPhoneLldpInfo info,
        PhoneTemplate? template)
    {
        var lldpOption = template?.LldpOptions.FirstOrDefault(
            o => o.Name == "lldpvalue") as BoolOption;
        if (lldpOption is not null)
        {
            phoneDevice.SetLldpOptionValue(lldpOption, info.Value);
        }
    }

    /// <summary>
    /// Maps a VLAN type to three template option names (enable flag, VLAN id, priority), using the
    /// type's integer value as the row index. Row 0 holds the WAN-port names and row 1 the PC-port
    /// names, so only 0 and 1 select a row. Each option is written only when the template defines
    /// it with the expected option class.
    /// </summary>
    private static void SetPhoneVlanInfo(
        PhoneDeviceVlanType type,
        LocalPhoneDevice phoneDevice,
        XPhoneDeviceVlanInfo info,
        PhoneTemplate? template)
    {
        string[][] _vlanParameterNames = {
            new[] { "vlanwanport", "vlanwanid", "vlanwanpriority" },
            new[] { "vlanpcport", "vlanpcid", "vlanpcpriority" },
        };

        var parameterNames = _vlanParameterNames[(int) type];

        var enabledOptionInfo = template?.DynamicOptions.FirstOrDefault(
            o => o.Name == parameterNames[0]) as BoolOption;

        var vlanIdOptionInfo = template?.DynamicOptions.FirstOrDefault(
            o => o.Name == parameterNames[1]) as IntOption;

        var priorityOptionInfo = template?.DynamicOptions.FirstOrDefault(
            o => o.Name == parameterNames[2]) as IntOption;

        // Starts from the requested id and priority. These are replaced below only when the port
        // is being disabled.
        var vlanId = info.VlanId;
        var priority = info.Priority;

        // When the request disables the VLAN and the template has an enable option, the id and
        // priority fall back to the template defaults, or to null if those options are missing. A
        // disabled port therefore does not keep the values sent with it. If Enabled is null, or
        // the template has no enable option, the requested id and priority are written as given.
        if (info.Enabled is { } enabled)
        {
            if (enabledOptionInfo is not null)
            {
                if (!enabled)
                {
                    vlanId = vlanIdOptionInfo?.Default;
                    priority = priorityOptionInfo?.Default;
                }
                phoneDevice.SetDynamicOptionValue(enabledOptionInfo, enabled);
            }
        }

        if (vlanIdOptionInfo is not null)
        {
            phoneDevice.SetDynamicOptionValue(vlanIdOptionInfo, vlanId);
        }

        if (priorityOptionInfo is not null)
        {
            phoneDevice.SetDynamicOptionValue(priorityOptionInfo, priority);
        }
    }

    /// <summary>
    /// Accepts the entry when VlanId lies within VlanIdMin to VlanIdMax, both ends included. With
    /// min 1 and max 10, an id of 0 or 11 fails and an id of 10 passes.
    /// </summary>
    private static bool TryCustomValidateVlanInfo(XPhoneDeviceVlanInfo model)
    {
        var isValid = true;

        if (model.VlanId < model.VlanIdMin || model.VlanId > model.VlanIdMax)
        {
            isValid = false;
        }

        return isValid;
    }

    /// <summary>
    /// Copies one XPhone onto a PhoneDevice. Top-level fields come first. When Settings is present,
    /// provisioning settings follow, edited through a LocalPhoneDevice view. deletedDevIds lets the
    /// MAC uniqueness check skip devices being removed in the same request. Most errors are
    /// recorded while the value is still assigned, so one bad field does not stop the others.
    /// </summary>
    private void SavePhoneDevice(
        ModelStack stack,
        PhoneDevice phoneDevice,
        XPhone phone,
        int[] deletedDevIds)
    {
        const string _macAddress = nameof(XPhone.MacAddress);

        // A template is looked up only when both the template name and the model name are in the
        // request. Otherwise template stays null, which skips the codec, LLDP and VLAN handling
        // below.
        var template = (phone.TemplateName is not null && phone.Name is not null)
            ? _phoneTemplates.GetPhoneTemplateByName(phone.TemplateName, phone.Name)
            : null;

        if (phone.TemplateName is { } templateName)
        {
            phoneDevice.TemplateFilename = templateName;
        }
        if (phone.Name is { } name)
        {
            phoneDevice.ProvisioningFilename2 = name;
        }
        // A duplicate MAC is reported, yet the value is still assigned to the device. A new phone
        // has no Id, so 0 is passed for it.
        if (phone.MacAddress is { } macAddress)
        {
            if (!_macAddressUniqueService.IsMACUnique(
                    macAddress, phone.Id ?? 0, deletedDevIds))
            {
                stack.AddModelError(_macAddress, Messages.XAPI_DUPLICATE);
            }

            phoneDevice.MAC = macAddress;
        }
        if (phone.Interface is { } @interface)
        {
            phoneDevice.Interface = @interface;
        }
        if (phone.Settings is not null)
        {
            var settingsStack = stack.Next(nameof(XPhone.Settings));
            var settings = phone.Settings;
            var localPhoneDevice = LocalPhoneDevice.GetPhoneDevice(
                phoneDevice);

            // ID 0 marks a device that has not been saved yet. Only such devices get a newly
            // generated secret, so existing devices keep theirs.
            if (phoneDevice.ID == 0)
            {
                // New device
                localPhoneDevice.Secret = LocalPhoneDevice.GenerateSecret(_phoneSystem);
            }

            // The codec list is rebuilt from scratch. A codec's position in the request gives its
            // priority key ("1", "2", and so on), and the codec is looked up by display text among
            // the template's choices for that key. For example, two codecs fill keys "1" and "2"
            // if the template defines both. Codecs beyond the template's priority slots are
            // dropped. An empty list is an error only when the template has slots, and the list is
            // still cleared.
            if (settings.Codecs is { } codecs && template is not null)
            {

                if (codecs.Length < 1 &&
                    template.CodecPrToCodecs.Count > 0)
                {
                    stack.AddModelError(
                        nameof(settings.Codecs),
                        Messages.XAPI_REQUIRED);
                }

                localPhoneDevice.Codecs.Clear();
                var codecPriority = 1;
                foreach (var codec in codecs)
                {
                    var key = codecPriority.ToString();
                    if (template.CodecPrToCodecs.TryGetValue(key, out var value))
                    {
                        var q = value.Find(x => x.DisplayText == codec);
                        localPhoneDevice.Codecs[key] = q!;
                    }

                    codecPriority++;
                }
            }
            if (settings.QueueRingTone is { } queueRingTone)
            {
                localPhoneDevice.QueueRingTone = queueRingTone;
            }
            if (settings.RingTone is {} ringTone)
            {
                localPhoneDevice.RingTone = ringTone;
            }
            if (settings.PhoneLanguage is {} phoneLanguage)
            {
                localPhoneDevice.PhoneLanguage = phoneLanguage;
            }
            if (settings.TimeZone is {} timeZone)
            {
                localPhoneDevice.TimeZone = timeZone;
            }
            if (settings.DateFormat is {} dateFormat)
            {
                localPhoneDevice.DateFormat = dateFormat;
            }
            if (settings.TimeFormat is { } timeFormat)
            {
                localPhoneDevice.TimeFormat = timeFormat;
            }
            if (settings.ProvisionType is {} provisionType)
            {
                localPhoneDevice.ProvisionType = provisionType;
            }
            if (settings.XferType is { } xferType)
            {
                localPhoneDevice.XferType = xferType;
            }
            if (settings.SbcName is { } sbcName)
            {
                localPhoneDevice.SbcName = sbcName;
            }
            if (settings.RemoteSpmHost is { } remoteSpmHost)
            {
                localPhoneDevice.RemoteSpmHost = remoteSpmHost;
            }
            if (settings.RemoteSpmPort is {} remoteSpmPort)
            {
                localPhoneDevice.RemoteSpmPort = remoteSpmPort;
            }
            // The SBC flag holds only for RemoteSPM provisioning, and any other type forces it to
            // false. It reads ProvisionType after that field's assignment above, so both can be
            // sent in one request.
            if(settings.IsSBC is { } isSBC)
            {
                localPhoneDevice.IsSBC = localPhoneDevice.ProvisionType == ProvType.RemoteSPM && isSBC;
            }
            if (settings.Backlight is { } backlight)
            {
                localPhoneDevice.Backlight = backlight;
            }
            if (settings.ScreenSaver is { } screenSaver)
            {
                localPhoneDevice.ScreenSaver = screenSaver;
            }
            if (settings.PowerLed is { } powerLed)
            {
                localPhoneDevice.PowerLed = powerLed;
            }
            if (settings.LlDpInfo is { } lldpInfo && template is not null)
            {
                SetPhoneLldpInfo(
                    localPhoneDevice,
                    lldpInfo,
                    template);
            }
            // Each VLAN entry is range-checked first. An out-of-range entry, or one with no Type,
            // is reported and skipped, and the other entries still apply.
            if (settings.VlanInfos is { } vlanInfos && template is not null)
            {
                foreach (var vlanInfo in vlanInfos)
                {
                    if (!TryCustomValidateVlanInfo(vlanInfo))
                    {
                        stack.AddModelError(
                            nameof(vlanInfo.VlanId),
                            Messages.XAPI_INVALID);
                        continue;
                    }

                    if (vlanInfo.Type is { } type)
                    {
                        SetPhoneVlanInfo(
                            type,
                            localPhoneDevice,
                            vlanInfo,
                            template);
                    }
                    else
                    {
                        stack.AddModelError(
                            nameof(vlanInfo.Type),
                            Messages.XAPI_INVALID);
                    }
                }
            }
            // One fixed built-in logo name clears the custom file. Any other name must end,
            // compared case-insensitively, with one of the file extensions allowed in the device
            // template's model information. If that template or its list is missing or empty,
            // every custom logo is rejected.
            if (settings.CustomLogo is { } customLogo)
            {
                if (customLogo == "BRIVOLIALogo")
                {
                    localPhoneDevice.CustomLogoFile = null;
                }
                else
                { 
                    var fileFormats = _phoneTemplates
                        .GetPhoneTemplateOfDevice(phoneDevice)
                        ?.ModelInformation;
                    var fileRegex = fileFormats?.LogoFileExtensionAllowed;
                    if (fileRegex is { Length: > 0 } && 
                        fileRegex.Any(ext => customLogo.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    {
                        localPhoneDevice.CustomLogoFile = customLogo;
                    }
                    else
                    {
                        stack.AddModelError(
                            nameof(localPhoneDevice.CustomLogoFile),
                            Messages.XAPI_FILE_FORMAT_IS_INCORRECT);
                    }
                }
            }
            // The whole per-queue ringtone collection is replaced with the request's entries, in
            // request order.
            if (settings.CustomQueueRingtones is { } customQueueRingtones)
            {
                localPhoneDevice.CustomQueueRingtones.Clear();
                foreach (var customQueueRingtone in customQueueRingtones)
                {
                    localPhoneDevice.CustomQueueRingtones.Add(
                        customQueueRingtone.Queue, 
                        customQueueRingtone.Ringtone);
                }
            }
            // Firmware is cleared on every settings update. Save then passes the edited
            // LocalPhoneDevice back to phoneDevice, and this happens only when Settings was
            // supplied.
            localPhoneDevice.Firmware = null;
            localPhoneDevice.Save(phoneDevice);
        }
    }

    /// <summary>
    /// Get group for sbc if managed group exist,
    /// get first validated group from extension membership,
    /// else get first group from managed groups
    /// </summary>
    private Group? GetGroupForSbc(Extension ext)
    {        
        // The tenant's groups are wrapped in a disposer, so they are disposed when the method
        // returns. Hidden groups are left out of the id list used to filter memberships.
        using var managedGroups = _tenant.GetAll<Group>().GetDisposer();
        var managedGroupIds = managedGroups
            .Where(g => !g.IsHidden())
            .Select(g => g.ID)
            .ToArray();

        var validatedGroups = ext.GroupMembership.Where(
            member => member.IsPrimaryCandidate()
                && managedGroupIds.Contains(member.Group.ID)
        ).ToArray();

        // Among eligible memberships, the primary one wins, and otherwise the first in membership
        // order. For example, with A (candidate, not primary) and B (candidate, primary), both
        // managed, B is returned.
        if (validatedGroups.Length > 0)
        {
            var primaryGroup = validatedGroups.FirstOrDefault(m => m.IsPrimary);
            return primaryGroup == null ? validatedGroups.First().Group : primaryGroup.Group;
        }
        // With no eligible membership, null is returned when the tenant allows ungrouped items.
        // Otherwise the first group the tenant returns is used.
        return _tenant.CanCreateUngrouped ? null : managedGroups.First();
    }


    /// <summary>
    /// Treats the phone array as the full desired list. Existing devices whose IDs are absent are
    /// deleted on save, entries with an Id update the matching device, and entries without an Id
    /// create new devices. Two checks run before anything changes: a new phone whose MAC clashes
    /// with a device already on this extension, and the per-extension phone limit. Either one ends
    /// the call with an error.
    /// </summary>
    private Action? PhonesToPhoneSystem(
        ModelStack stack,
        Extension ext,
        XPhone[] phones)
    {
        Group? group = null;
        var saveGroup = false;
        var oldPhones = ext.PhoneDevices;
        var newPhonesCount = phones.Count(x => !x.Id.HasValue);
        // Existing devices whose ID is not referenced by any request entry. They are deleted on
        // save, and their IDs are passed on so MAC checks ignore them.
        var modifiedDevices = oldPhones
            .Where(oldPhone => phones.All(newPhone => newPhone.Id != oldPhone.ID)).ToArray();
        var deletedDevIds = modifiedDevices.Select(device => device.ID).ToArray();

        Action? restoreSBCAction = null;

        // The MAC comparison is case-insensitive and covers every existing device, including those
        // about to be deleted. Only the first clash found is reported, and the method returns at
        // once.
        foreach (var newPhone in phones.Where(x => !x.Id.HasValue))
        {
            var foundMac = oldPhones.FirstOrDefault(
                z => z.MAC.Equals(newPhone.MacAddress, StringComparison.OrdinalIgnoreCase)
            );
            if (foundMac is not null)
            {
                var macStack = stack.Next(Array.IndexOf(phones, newPhone));
                macStack.AddModelError(
                    nameof(newPhone.MacAddress),
                    Messages.XAPI_DUPLICATE
                );

                return restoreSBCAction;
            }
        }

        // Example: 98 existing devices, 1 removed and 4 new give 98 - 1 + 4 = 101, which is over
        // 100, so the request fails. Requests that add no phones are never blocked here.
        if (oldPhones.Length - modifiedDevices.Length + newPhonesCount > MAX_PHONES_PER_EXTENSION && newPhonesCount != 0)
        {
            stack.AddModelError(Messages.XAPI_TOO_MANY_PHONES);
            return null;
        }

        // From this point the extension is changed. The rollback delegate starts as a no-op and
        // gains one delete call per SBC created.
        ext.DeleteOnSave(modifiedDevices);
        restoreSBCAction = () => { };
        // Update entries are matched by device ID. An Id that is not among the extension's devices
        // reports XAPI_NOT_FOUND for that entry only.
        var phoneDevices = oldPhones.ToDictionary(phone => phone.ID);
        var index = 0;
        foreach (var phone in phones)
        {
            var phoneStack = stack.Next(index++);
            if (phone.Id is { } id)
            {
                if (phoneDevices.TryGetValue(id, out var phoneDevice))
                {
                    SavePhoneDevice(phoneStack, phoneDevice, phone, deletedDevIds);
                    ext.AttachOnSave(phoneDevice);
                }
                else
                {
                    phoneStack.AddModelError(Messages.XAPI_NOT_FOUND);
                }
            }
            else
            {
                // The SBC is created at once through the SBC service, not on save, which is why
                // each creation adds a delete call to the returned delegate. The group is resolved
                // once per call and reused for later SBCs. The resulting SBC name is written into
                // the phone's settings for SavePhoneDevice. For example, phone "Desk" on extension
                // 101 asks for the name "Desk (101)".
                if (phone.Settings?.IsSBC == true)
                {
                    if (_tenant.MyGroup.IsSbcLimitReached(_sbcService))
                    {
                        stack.AddModelError(Messages.XAPI_TOO_MANY_SBC);
                        return restoreSBCAction;
                    }

                    var name = phone.Name + " (" + ext.Number + ")";
                    if (!saveGroup)
                    {
                        group = GetGroupForSbc(ext);
                        saveGroup = true;
                    }
                    var sbc = _sbcService.Create(
                        name, "", null, group, phone.MacAddress, ext.Number);
                    if (sbc is null)
                    {
                        stack.AddModelError(Messages.XAPI_ALREADY_IN_USE);
                        return restoreSBCAction;
                    }
                    phone.Settings.SbcName = sbc.Name;

                    restoreSBCAction += () => _sbcService.Delete(sbc.Name);
                }
                                
                // A missing name or template on a new phone is reported, yet the device is still
                // created, filled and attached.
                if (String.IsNullOrEmpty(phone.Name))
                {
                    stack.AddModelError(nameof(phone.Name),
                    Messages.XAPI_REQUIRED);
                }
                
                if (String.IsNullOrEmpty(phone.TemplateName))
                {
                    stack.AddModelError(nameof(phone.TemplateName),
                    Messages.XAPI_REQUIRED);
                }

                var device = ext.CreatePhoneDevice();
                SavePhoneDevice(phoneStack, device, phone, deletedDevIds);
                // When neither the request nor SavePhoneDevice set an interface, the phone system
                // supplies its preferred provisioning interface. The flag passed in says whether
                // the phone uses RemoteSPM provisioning.
                if (String.IsNullOrEmpty(device.Interface))
                {
                    device.Interface = _phoneSystem.GetPreferredProvisioningInterface(
                        phone.Settings?.ProvisionType == ProvType.RemoteSPM);
                }
                ext.AttachOnSave(device);
            }
        }
        return restoreSBCAction;
    }

    /// <summary>
    /// Updates existing forwarding profiles matched by Name and never creates or removes profiles.
    /// If any name appears twice in the request, including two missing names, the whole list is
    /// rejected before anything is changed.
    /// </summary>
    private void ForwardingProfilesToPhoneSystem(
        ModelStack stack,
        Extension ext,
        XForwardingProfile[] forwardingProfiles)
    {
        var groups = forwardingProfiles.GroupBy(
            profile => profile.Name);
        if (groups.Any(g => g.Count() > 1))
        {
            stack.AddModelError(Messages.XAPI_DUPLICATE);
            return;
        }
        var defaultForwardingProfiles = _phoneSystem.DefaultProfiles;

        foreach (var (updatedForwardingProfile, i) in forwardingProfiles.Select((profile, i) => (profile, i)))
        {
            var profileModelStack = stack.Next(i);
            if (String.IsNullOrEmpty(updatedForwardingProfile.Name))
            { 
                profileModelStack.AddModelError(nameof(XForwardingProfile.Name), Messages.XAPI_REQUIRED);
                continue;
            }

            // A name that is not already on the extension is reported as invalid and that entry is
            // skipped.
            var forwardingProfile = ext.FwdProfiles.FirstOrDefault(profile => profile.Name == updatedForwardingProfile.Name);

            if (forwardingProfile is null)
            {
                profileModelStack.AddModelError(nameof(XForwardingProfile.Name), Messages.XAPI_INVALID);
                continue;
            }

            if (updatedForwardingProfile.CustomName is { } customName)
            {
                forwardingProfile.CustomName = customName;
            }
            if (updatedForwardingProfile.CustomMessage is { } customMessage)
            {
                forwardingProfile.CustomMessage = customMessage;
            }
            if (updatedForwardingProfile.BlockPushCalls is { } blockPushCalls)
            {
               forwardingProfile.BlockPushCalls = blockPushCalls;
            }
            if (updatedForwardingProfile.RingMyMobile is { } ringMyMobile)
            {
                forwardingProfile.RingMyMobile = ringMyMobile;
            }
            // AcceptMultipleCalls true maps to MultipleCallsOn busy detection, and false maps to
            // OffhookDetect.
            if (updatedForwardingProfile.AcceptMultipleCalls is { } acceptMultipleCalls)
            {
                forwardingProfile.BusyDetection = acceptMultipleCalls
                    ? BusyDetectionType.MultipleCallsOn
                    : BusyDetectionType.OffhookDetect;
            }
            // Logging out of queues outside office hours is stored as ForceQueueStatus 0, and
            // false stores -1.
            if (updatedForwardingProfile.OfficeHoursAutoQueueLogOut is { } officeHoursAutoQueueLogOut)
            { 
                forwardingProfile.ForceQueueStatus = officeHoursAutoQueueLogOut ? 0 : -1;
            }
            if (updatedForwardingProfile.DisableRingGroupCalls is {} disableRingGroupCalls)
            {
                forwardingProfile.DisableRingGroupCalls = disableRingGroupCalls;
            }
            if (updatedForwardingProfile.NoAnswerTimeout is { } noAnswerTimeout)
            {
                forwardingProfile.NoAnswerTimeout = noAnswerTimeout;
            }
            if (updatedForwardingProfile.AvailableRoute is { } availableRoute)
            { 
                AvailableRoutingToPhoneSystem(
                    profileModelStack.Next(nameof(XForwardingProfile.AvailableRoute)),
                    ext,
                    forwardingProfile.AvailableRoute,
                    availableRoute);
            }
            if (updatedForwardingProfile.AwayRoute is { } awayRoute)
            {             
                AwayRoutingToPhoneSystem(
                    profileModelStack.Next(nameof(XForwardingProfile.AwayRoute)),
                    ext,
                    forwardingProfile.AwayRoute,
                    awayRoute);
            }
        }
    }

    /// <summary>
    /// Each situation (no answer, busy, not registered) has an all-calls flag, written to
    /// InternalInactive, and two destinations. The External model field writes AllCalls and the
    /// Internal field writes Internal. Each destination is built by the destination writer under
    /// its own stack path. A profile whose routing object is null is reported as invalid and left
    /// unchanged.
    /// </summary>
    private void AvailableRoutingToPhoneSystem(
        ModelStack stack,
        Extension updatedExtension,
        AvailableRouting availableRouting,
        XAvailableRouting updatedAvailableRouting)
    {
        if (availableRouting is null)
        {
            stack.AddModelError(Messages.XAPI_INVALID);
            return;
        }
        if (updatedAvailableRouting.NoAnswerAllCalls is { } noAnswerAllCalls)
        {
            availableRouting.NoAnswer.InternalInactive = noAnswerAllCalls;
        }
        if (updatedAvailableRouting.NoAnswerExternal is { } updatedNoAnswerExternalRouting)
        {
            availableRouting.NoAnswer.AllCalls = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAvailableRouting.NoAnswerExternal)),
                updatedExtension,
                updatedNoAnswerExternalRouting);
        }
        if (updatedAvailableRouting.NoAnswerInternal is { } updatedNoAnswerInternalRouting)
        {
            availableRouting.NoAnswer.Internal = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAvailableRouting.NoAnswerInternal)),
                updatedExtension,
                updatedNoAnswerInternalRouting);
        }
        if (updatedAvailableRouting.BusyAllCalls is { } busyAllCalls)
        {
            availableRouting.Busy.InternalInactive = busyAllCalls;
        }
        if (updatedAvailableRouting.BusyExternal is { } updatedBusyExternalRouting)
        {
            availableRouting.Busy.AllCalls = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAvailableRouting.BusyExternal)),
                updatedExtension,
                updatedBusyExternalRouting);
        }
        if (updatedAvailableRouting.BusyInternal is { } updatedBusyInternalRouting)
        {
            availableRouting.Busy.Internal = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAvailableRouting.BusyInternal)),
                updatedExtension,
                updatedBusyInternalRouting);
        }
        if (updatedAvailableRouting.NotRegisteredAllCalls is { } notRegisteredAllCalls)
        {
            availableRouting.NotRegistered.InternalInactive = notRegisteredAllCalls;
        }
        if (updatedAvailableRouting.NotRegisteredExternal is { } updatedNotRegisteredExternal)
        {
            availableRouting.NotRegistered.AllCalls = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAvailableRouting.NotRegisteredExternal)),
                updatedExtension,
                updatedNotRegisteredExternal);
        }
        if (updatedAvailableRouting.NotRegisteredInternal is { } updatedNotRegisteredInternal)
        {
            availableRouting.NotRegistered.Internal = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAvailableRouting.NotRegisteredInternal)),
                updatedExtension,
                updatedNotRegisteredInternal);
        }
    }

    /// <summary>
    /// Follows the same pattern for the away state. The AllHours flags go to OutOfHoursInactive and
    /// the destinations go to AllHours, separately for external and internal calls. A null routing
    /// object is reported as invalid.
    /// </summary>
    private void AwayRoutingToPhoneSystem(
        ModelStack stack,
        Extension updatedExtension,
        AwayRouting awayRouting,
        XAwayRouting updatedAwayRouting)
    {
        if (awayRouting is null)
        {
            stack.AddModelError(Messages.XAPI_INVALID);
            return;
        }
        if (updatedAwayRouting.AllHoursExternal is { } allHoursExternal)
        {
            awayRouting.External.OutOfHoursInactive = allHoursExternal;
        }
        if (updatedAwayRouting.External is { } updatedExternalRouting)
        {
            awayRouting.External.AllHours = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAwayRouting.External)),
                updatedExtension,
                updatedExternalRouting);
        }
        if (updatedAwayRouting.AllHoursInternal is { } allHoursInternal)
        {
            awayRouting.Internal.OutOfHoursInactive = allHoursInternal;
        }
        if (updatedAwayRouting.Internal is {  } updatedInternalRouting)
        {
            awayRouting.Internal.AllHours = _destWriter.ToPhoneSystem(
                stack.Next(nameof(XAwayRouting.Internal)),
                updatedExtension,
                updatedInternalRouting);
        }
    }

    /// <summary>
    /// Rebuilds the extension's forwarding rules entirely from the request. Valid entries become
    /// new rules, invalid ones are reported and dropped, and existing rules that are not resent are
    /// removed. Every rule matches on caller id and is fixed to the OutCall condition and
    /// ExternalCall type. The hours condition comes from the entry and defaults to all hours.
    /// </summary>
    private void ForwardingExceptionsToPhoneSystem(
        ModelStack stack,
        Extension ext,
        XExtensionRule[] extensionRules)
    {
        var extensionRuleList = new System.Collections.Generic.List<ExtensionRule>();

        foreach (var (updatedForwardingException, i) in extensionRules.Select((profile, i) => (profile, i)))
        {
            var profileModelStack = stack.Next(i);
            // CallerId is checked before Destination, so an entry missing both reports only the
            // CallerId error.
            if (String.IsNullOrEmpty(updatedForwardingException.CallerId))
            {
                profileModelStack.AddModelError(nameof(XExtensionRule.CallerId), Messages.XAPI_REQUIRED);
            }
            else if (updatedForwardingException.Destination == null)
            {
                profileModelStack.AddModelError(nameof(updatedForwardingException.Destination), Messages.XAPI_REQUIRED);
            }
            else
            {
                var rule = ext.CreateForwardingRule();

                rule.Data = updatedForwardingException.CallerId;
                // The built destination is copied into the rule's own Forward object instead of
                // replacing it.
                rule.Forward.CopyFrom(_destWriter.ToPhoneSystem(
                    profileModelStack.Next(nameof(XExtensionRule.Destination)),
                    ext,
                    updatedForwardingException.Destination)
                    );

                rule.Conditions.Condition = _phoneSystem.GetRuleConditionByType(RuleConditionType.OutCall);
                rule.Conditions.CallType = _phoneSystem.GetRuleCallTypeByType(RuleCallTypeType.ExternalCall);
                // With no Hours object on the entry, the condition is AllHours and the rule's own
                // Hours is left as created.
                rule.Conditions.Hours = _phoneSystem.GetRuleHourTypeByType(updatedForwardingException.Hours?.Type ?? RuleHoursType.AllHours);

                if (updatedForwardingException.Hours is { } updatedExceptionHours)
                {
                    rule.Hours = updatedExceptionHours.ToPhoneSystem();
                }

                extensionRuleList.Add(rule);
            }
        }

        // This assignment always runs, so the list replaces all earlier rules even when every
        // entry was rejected.
        ext.ForwardingRules = extensionRuleList.ToArray();
    }
}
