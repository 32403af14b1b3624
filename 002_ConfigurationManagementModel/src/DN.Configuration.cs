/*
 * Declares typed, named settings for a DN, each with a stored key, a description and a default
 * value, plus extension helpers that read and write them through the DN's GetProperty and
 * SetProperty. Most helpers are one-line wrappers around a single setting. The prompt-set helper
 * combines the stored folder, the phone system's default folder and the list of prompt sets. The
 * chat-ownership pair maps one stored boolean to and from an enum.
 */
using System.Linq;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

// ReSharper disable once CheckNamespace
namespace ConfigurationManagementModel;

public static class DNExtension
{
    /// <summary>
    /// Each parameter object holds a key, a description and a default value; here the default is
    /// true.
    /// </summary>
    public static readonly BoolParameterObj DnDirectFromIVR = new BoolParameterObj("DIRECT_FROM_IVR", "Allows direct call from IVR", true);

    internal static readonly StringParameterObj DnWebRtcDID = new StringParameterObj("WEBRTC_DID", "Allows direct call from IVR", "");

    public static readonly StringParameterObj DnPromptSetFolder = new StringParameterObj("PROMPTSETID", "PromptSet folder", "");

    /// <summary>
    /// An integer setting whose default is 30.
    /// </summary>
    public static readonly IntParameterObj DnSPAutoPickupTimeout = new IntParameterObj("PARK_TIMEOUT_PICKUP", "Keeps the timeout value when the automatic pickup is enabled", 30);

    public static readonly StringParameterObj DnSPAutoPickupDestination = new StringParameterObj("PARK_TIMEOUT_DESTINATION", "Specifies the action when a call is parked and reached the timeout", "");

    public static readonly BoolParameterObj DnSPAutoPickupEnabled = new BoolParameterObj("PARK_AUTOPICKUP", "Enable Automatic Pickup option to automatically un-park calls that are currently parked", false);

    internal static readonly StringParameterObj DnWebRtcTrustedIps = new StringParameterObj("WRTC_TRUSTEDIPS", "Click2Call trusted IPs", "");

    public static readonly BoolParameterObj DnCallUsEnablePhone = new BoolParameterObj("CALL_US_ENABLE_PHONE", "Enable anonymous calls features", false);

    public static readonly BoolParameterObj DnCallUsEnableChat = new BoolParameterObj("CALL_US_ENABLE_CHAT", "Enable anonymous chat features", false);

    /// <summary>
    /// An integer setting whose default is 0.
    /// </summary>
    public static readonly IntParameterObj DnCallUsRequirement = new IntParameterObj("CALL_US_REQ", "Ask for user data for anonymous calls", 0);

    public static readonly BoolParameterObj DnCallUsEnableVideo = new BoolParameterObj("CALL_US_ENABLE_VIDEO", "Enable video for anonymous calls", false);

    internal static readonly BoolParameterObj DnAutoTakeOver = new("AUTO_TAKE_OVER", "Auto take over chat", false);

    public static readonly StringParameterObj DnWebMeetingFriendlyName = new("WM_FRIENDLYNAME", "Web meeting friendly name", "");
    public static readonly StringParameterObj DnCallUsFriendlyName = new("C2CID", "Web meeting friendly name", "");
    
    internal static readonly BoolParameterObj ExtensionWebMeetingPrivateRoom =
        new BoolParameterObj("WM_PRIVATEROOM", "Web meeting private room", false);
    internal static readonly BoolParameterObj ExtensionWebMeetingClickToCall =
        new BoolParameterObj("WEBMEETING_CLICK_TO_CALL", "Web meeting click to call", false);
    
    public static readonly BoolParameterObj ExtensionWebMeetingModerateParticipants =
        new BoolParameterObj("WM_MODERATEPARTICIPANTS", "Web meeting moderate participants", false);
    
    public static readonly StringParameterObj ExtensionEmergencyLocationId =
        new StringParameterObj("EMERGENCY_LOCATION_ID", "Location to be send along 911 call", string.Empty);

    public static readonly StringParameterObj ExtensionEmergencyAdditionalInfoUser =
        new StringParameterObj("EMERGENCY_ADDITIONAL_INFO_USER", "Additional info for 911 call: room number etc.",
            string.Empty);

    public static readonly StringParameterObj ExtensionEmergencyAdditionalInfo =
        new StringParameterObj("EMERGENCY_ADDITIONAL_INFO", "Additional info for 911 call: room number etc.",
            string.Empty);

    /// <summary>
    /// The getters return whatever GetProperty yields for the matching parameter object.
    /// </summary>
    public static bool GetCallUsEnableVideo(this DN ex)
    {
        return ex.GetProperty(DnCallUsEnableVideo);
    }

    public static bool GetCallUsEnablePhone(this DN ex)
    {
        return ex.GetProperty(DnCallUsEnablePhone);
    }

    /// <summary>
    /// Of the anonymous-call flags, only the phone flag has a setter in this class.
    /// </summary>
    public static void SetCallUsEnablePhone(this DN ex, bool val)
    {
        ex.SetProperty(DnCallUsEnablePhone, val);
    }

    public static bool GetCallUsEnableChat(this DN ex)
    {
        return ex.GetProperty(DnCallUsEnableChat);
    }

    public static string GetPromptSetFolder(this DN ex)
    {
        return ex.GetProperty(DnPromptSetFolder);
    }

    /// <summary>
    /// Uses the folder stored on the DN, or the phone system's default folder when the stored value
    /// is null or empty. It returns the folder of the prompt set that matches exactly, or else the
    /// folder of the first prompt set. For example, if the stored value is "" and the default
    /// folder is X, it returns X when a set with folder X exists, and otherwise the first set's
    /// folder.
    /// </summary>
    public static string? GetPromptSet(this DN ex, IPhoneSystem ps)
    {
        var folder = ex.GetProperty(DnPromptSetFolder);
        if (string.IsNullOrEmpty(folder))
        {
            folder = CustomProperties.GetDefaultPromptSetFolder(ps);
        }

        // The prompt-set collection is disposed when the method's scope ends.
        using var promptSets = ps.GetPromptSets().GetDisposer();
        // Folder names are compared with exact string equality, so a stored folder with no
        // matching set still yields the first prompt set.
        var promptSet = promptSets.FirstOrDefault(x => x.Folder == folder) ?? promptSets.FirstOrDefault();
        if (promptSet == null)
        {
            return null;
        }
        // The chosen prompt set is kept out of disposal so that it isn't disposed along with the
        // rest of the collection.
        promptSets.ExcludeFromDispose(promptSet);
        return promptSet.Folder;
    }

    /// <summary>
    /// The folder is stored as given; GetPromptSet resolves it against the real prompt sets only
    /// when it is read.
    /// </summary>
    public static void SetPromptSet(this DN ex, string folder)
    {
        ex.SetProperty(DnPromptSetFolder, folder);
    }

    public static string GetDnCallUsFriendlyName(this DN dn)
    {
        return dn.GetProperty(DnCallUsFriendlyName);
    }
    
    /// <summary>
    /// The result is AutoAssign only when the stored flag is true, and TakeManually otherwise.
    /// </summary>
    public static TypeOfChatOwnershipType GetTypeOfChatOwnershipType(this DN dn)
    {
        var takeOverMode = dn.GetProperty(DnAutoTakeOver);
        if (!takeOverMode)
        {
            return TypeOfChatOwnershipType.TakeManually;
        }

        if (dn.GetProperty(DnAutoTakeOver))
        {
            return TypeOfChatOwnershipType.AutoAssign;
        }

        return TypeOfChatOwnershipType.TakeManually;
    }

    public static void SetTypeOfChatOwnership(this DN dn, TypeOfChatOwnershipType value)
    {
        // Any value other than TakeManually stores true, so reading it back yields AutoAssign. For
        // example, TakeManually stores false, which reads back as TakeManually.
        dn.SetProperty(DnAutoTakeOver, value != TypeOfChatOwnershipType.TakeManually);
    }
}
