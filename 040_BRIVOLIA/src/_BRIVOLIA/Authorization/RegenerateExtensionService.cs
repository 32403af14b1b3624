/*
 * Regenerates an extension's credentials according to a set of option flags, then saves the
 * extension and reprovisions every registered device bound to its number. Regenerate drives the
 * order: optional RPS re-registration, credential changes in RegeneratePasswords, save, then
 * reprovisioning.
 */
using ConfigurationManagementModel.Phones;
using ExtensionUtils;
using ExtensionUtils.Parameters;
using SOLLAVEX.Configuration;
using _BRIVOLIA.UserData;
using ConfigurationManagementModel;
using GenericUtilsNet;
using SOLLAVEX.Configuration.Templates;
using _BRIVOLIA.Push;

namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

internal class RegenerateExtensionService : IRegenerateExtensionService
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly IRpsService _rpsService;
    private readonly IProvisionService _provisionService;
    private readonly ICfgNetworkDevicesProvider _phoneProvider;
    private readonly IChangePasswordService _changePasswordService;
    private readonly IPhoneTemplates _phoneTemplates;

    public RegenerateExtensionService(
        IPhoneSystem _phoneSystem,
        IRpsService _rpsService,
        IProvisionService provisionService,
        ICfgNetworkDevicesProvider _phoneProvider,
        IChangePasswordService changePasswordService,
        IPhoneTemplates _phoneTemplates
    )
    {
        this._phoneSystem = _phoneSystem;
        this._rpsService = _rpsService;
        _provisionService = provisionService;
        this._phoneProvider = _phoneProvider;
        _changePasswordService = changePasswordService;
        this._phoneTemplates = _phoneTemplates;
    }

    /// <summary>
    /// The RPS step runs before credentials change, and Save runs before the device loop, so
    /// reprovisioning follows the saved credential changes.
    /// </summary>
    public async Task<Extension> Regenerate(Extension extension, RegenerateOptions opts, string ipAddress, CancellationToken token)
    {
        if (opts.RpsKey)
        {
            var useRpsForLocalPhones = _phoneSystem.UseRpsForLocalPhones();
            await _rpsService.ReRegister(extension, _phoneTemplates, useRpsForLocalPhones);
        }

        await RegeneratePasswords(extension, _phoneSystem, opts, ipAddress, token);
        extension.Save();

        // Devices are matched only by equal extension number; if none match, nothing is
        // reprovisioned and the saved extension is still returned.
        foreach (var device in _phoneProvider.RegisteredDevices.Where(x => x.ExtensionNumber == extension.Number))
        {
            _provisionService.Reprovision(device, false);
        }

        return extension;
    }

    /// <summary>
    /// Each flag is checked on its own, so any combination, including none, is allowed; flags left
    /// unset keep their existing values.
    /// </summary>
    private async Task RegeneratePasswords(Extension ext, IPhoneSystem phoneSystem, RegenerateOptions options, string ipAddress, CancellationToken token)
    {
        if (options.SipAuth)
        {
            ext.AuthID = PasswordGenerator.DefaultAuthId();
            ext.AuthPassword = PasswordGenerator.DefaultPassword();
        }

        if (options.WebclientPassword)
        {
            // Invalidating the web client password also drops browser (VAPID) push registrations
            // and flags a welcome email.
            await _changePasswordService.InvalidateUserPassword(ext, ipAddress, token);
            phoneSystem.DeletePushDevices(ext.Number, PushExtensions.VapidPushes);
            ext.SetRequiredWelcomeEmail();
        }

        if (options.VoicemailPIN)
        {
            ext.VMPIN = PasswordGenerator.Pin();
        }

        if (options.DeskphonePassword)
        {
            ext.SetDeskphonePassword(PasswordGenerator.Deskphone());
        }

        // SendWelcomeEmail is only checked when ConfigurationLink is false, because the
        // configuration-link branch already flags the welcome email.
        if (options.ConfigurationLink)
        {
            ext.SetProvisioningFileProperty();
            phoneSystem.DeletePushDevices(ext.Number, PushExtensions.PhonePushes);
            ext.SetRequiredWelcomeEmail();
        }
        else if (options.SendWelcomeEmail)
        {
            ext.SetRequiredWelcomeEmail();
        }

        // The PUSH_REGID property is removed on every call, even when no option flag is set.
        ext.DeleteProperty("PUSH_REGID");
    }
}
