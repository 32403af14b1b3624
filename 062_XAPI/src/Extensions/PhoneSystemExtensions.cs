/*
 * Phone-system helpers used when checking settings. They provide a codec filter for ring groups
 * and the hold playlists and .wav prompts a tenant may pick. They convert paths between the two
 * slash styles and choose the provisioning host. They also check that a dial code does not clash
 * with the other dial-code parameters, including values still waiting to be saved.
 */
using XAPI.Wizards;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using static ConfigurationManagementModel.CustomProperties;
using ExtensionUtils;

namespace XAPI.Extensions;

internal static class PhoneSystemExtensions
{
    /// <summary>
    /// Matched against each codec's RFCName by exact, case-sensitive comparison.
    /// </summary>
    public static readonly string[] RingGroupExcludedCodecs = new[] { "Speex", "iLBC", "GSM", "G722", "opus" };

    /// <summary>
    /// These are all parameters hold a pattern of a dial code.
    /// </summary>
    private static readonly StringParameterObj[] DialCodeProperties =
    [
        ParameterDefinitions.DialCodePark,
        ParameterDefinitions.DialCodeUnpark,
        ParameterDefinitions.DialCodePickup,
        ParameterDefinitions.DialCodeProfileStatus,
        ParameterDefinitions.DialCodeVMail,
        ParameterDefinitions.DialCodeLoggedInQueue,
        ParameterDefinitions.DialCodeLoggedOutQueue,
        ParameterDefinitions.DialCodeIntercom,
        ParameterDefinitions.DialCodeBillingCode,
        ParameterDefinitions.DialCodeOutOffice,
        ParameterDefinitions.DialCodeHideCallerID,
        ParameterDefinitions.DialCodeHotdesking,
        ParameterDefinitions.DialCodeHotelAccess
    ];

    public static Codec[] GetRingGroupAllowedCodecs(this IPhoneSystem ps)
    {
        return ps.GetCodecs().Where(codec => !RingGroupExcludedCodecs.Contains(codec.RFCName)).ToArray();
    }

    public static AudioFeed[] GetAllPlaylists(this IPhoneSystem ps, ExtensionUtils.Tenants.ITenant tenant)
    {
        // A tenant with a group gets no playlists, and only live and recorded feeds are kept.
        if (tenant.MyGroup != default)
            return [];
        return ps.GetAllAudioFeeds().Extract(feed => feed.Type is AudioFeedType.Live or AudioFeedType.Recorded).ToArray();
    }

    public static string[] GetPlaylistAndPromptPaths(this IPhoneSystem phoneSystem, ExtensionUtils.Tenants.ITenant tenant)
    {
        var tenantPromptsPath = tenant.GetPromptsPath(phoneSystem);
        // A missing prompts folder gives no prompts. Found paths have forward slashes turned into
        // backslashes so they compare with the input that IsValidPlaylistOrPrompt normalizes.
        var promptsNames = !Directory.Exists(tenantPromptsPath)
            ? []
            : Directory.EnumerateFiles(tenantPromptsPath, "*.wav").Select(path => path.Replace("/", "\\"));

        using var playlists = phoneSystem
            .GetAllPlaylists(tenant)
            .GetDisposer();

        // Playlists are named as pipe paths. ToArray builds every string before the using
        // declaration disposes the playlist wrapper at method exit.
        return playlists
            .Select(playlist => @"\\.\pipe\" + playlist.Name)
            .Concat(promptsNames)
            .ToArray();
    }

    public static bool IsValidPlaylistOrPrompt(this IPhoneSystem phoneSystem, ExtensionUtils.Tenants.ITenant tenant, string playlistOrPrompt)
    {
        var paths = phoneSystem.GetPlaylistAndPromptPaths(tenant);
        // Example: a/b.wav becomes a\b.wav before the exact, case-sensitive lookup.
        return paths.Contains(playlistOrPrompt.Replace("/", "\\"));
    }

    public static string GetSanitizedPromptPath(this IPhoneSystem phoneSystem, string fileName)
    {
        // Pipe names stay as they are, and other paths get forward slashes, the reverse of the
        // stored prompt list.
        return fileName.StartsWith(@"\\.\pipe\", StringComparison.Ordinal)
            ? fileName
            : fileName.Replace('\\', '/');
    }

    public static string GetPreferredProvisioningInterface(this IPhoneSystem phoneSystem, bool isSBC)
    {
        // SBC provisioning uses the public FQDN; otherwise the value of the SIPDOMAIN2 parameter
        // is used.
        return isSBC ? phoneSystem.GetPBXPublicFQDN() : phoneSystem.GetParameterValue("SIPDOMAIN2");
    }

    /// <summary>
    /// Answers the question "are the dial codes unique?"
    /// </summary>
    /// <param name="phoneSystem">The configuration object. This ordinarily does not reflect the current DialCodeProperty parameters set by the client.</param>
    /// <param name="parameterObj">The DialCodeProperty parameter object.</param>
    /// <param name="value">The new DialCodeProperty parameter value.</param>
    /// <param name="otherDialCodes">All the updated DialCodeProperties excluding parameterObj.</param>
    /// <returns>Whether dial codes will be distinct with the new set of DialCodeProperties.</returns>
    public static bool IsUniqueDialCode(this IPhoneSystem phoneSystem, StringParameterObj parameterObj, string value, Dictionary<StringParameterObj, string>? otherDialCodes = null)
    {
        // An empty value never clashes. For every other dial-code parameter, the pending value in
        // otherDialCodes wins, and a missing or null entry falls back to the stored parameter;
        // only exact equality counts as a clash. Example: value *10 with park stored as *10 but
        // pending *11 is unique.
        return string.IsNullOrEmpty(value) || DialCodeProperties.All(p => p == parameterObj || (((otherDialCodes?.TryGetValue(p, out var dialCode) ?? false) ? dialCode : null) ?? phoneSystem.GetParameter(p)) != value);
    }

    /// <summary>
    /// Sets the parameter (as the ExtensionUtils SetParameter does) and audits the change of its
    /// value on <paramref name="auditLog"/>; with <paramref name="showValues"/> false the values
    /// are left out of the entry. No entry is written when the value did not change.
    /// </summary>
    public static bool SetParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj, TValue value, _BRIVOLIA.AuditLog.IRequestAudit auditLog, bool showValues = true)
    {
        var before = ps.GetParameterValue(parameterObj.Name);
        var result = ps.SetParameter(parameterObj, value);
        var after = ps.GetParameterValue(parameterObj.Name);
        if (auditLog != null && before != after)
            auditLog.Audit(_BRIVOLIA.AuditLog.AuditActionType.Update, _BRIVOLIA.AuditLog.AuditGenericType.Parameter, parameterObj.Name,
                showValues ? before : null, showValues ? after : null);
        return result;
    }
}
