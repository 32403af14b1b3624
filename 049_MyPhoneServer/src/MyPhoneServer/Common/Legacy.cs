/*
 * Names of the configuration parameters the server reads and watches, as the parameter handlers
 * compare them (each constant is the parameter's name).
 */
namespace MyPhoneServer.Common;

/// <summary>
/// Every value comes from nameof, so renaming a constant also changes the string that the handlers
/// compare. An identifier must stay spelled exactly like the parameter name it stands for.
/// </summary>
internal static class Legacy
{
    /// <summary>
    /// Each value is its own identifier text, e.g. ALLOW_CHANGE_PASSWORDS holds
    /// "ALLOW_CHANGE_PASSWORDS", so no two constants here can share a value.
    /// </summary>
    public const string ALLOW_CHANGE_PASSWORDS = nameof(ALLOW_CHANGE_PASSWORDS);
    public const string ALLOW_MYPHONE_WEBRTC_ENDPOINT = nameof(ALLOW_MYPHONE_WEBRTC_ENDPOINT);
    public const string BRAND_LOGO_IMAGE = nameof(BRAND_LOGO_IMAGE);
    public const string BRAND_MAIN_IMAGE = nameof(BRAND_MAIN_IMAGE);
    public const string BRAND_URL = nameof(BRAND_URL);
    public const string CHAT_VERSION = nameof(CHAT_VERSION);
    public const string CONFERENCING_CALL_INTERNAL_PARTICIPANTS = nameof(CONFERENCING_CALL_INTERNAL_PARTICIPANTS);
    public const string CRMINT_DEFAULT = nameof(CRMINT_DEFAULT);
    public const string HIDE_CRM_CONTACTS = nameof(HIDE_CRM_CONTACTS);
    public const string HIDE_INTERACTION_HISTORY = nameof(HIDE_INTERACTION_HISTORY);
    public const string HIDE_QUEUE_CALLS = nameof(HIDE_QUEUE_CALLS);
    public const string LICENSE_NOTIFY = nameof(LICENSE_NOTIFY);
    public const string LOGGEDINQUEUE = nameof(LOGGEDINQUEUE);
    public const string LOGGEDOUTQUEUE = nameof(LOGGEDOUTQUEUE);
    public const string MULTICOMPANYMODE = nameof(MULTICOMPANYMODE);
    public const string OFFICE365_CONFIG = nameof(OFFICE365_CONFIG);
    public const string PREPENDNAMETOCID = nameof(PREPENDNAMETOCID);
    public const string PUSH_SUBSCRIPTION_LIFETIME = nameof(PUSH_SUBSCRIPTION_LIFETIME);
    public const string SYSTEM_LANGUAGE_OVERRIDE = nameof(SYSTEM_LANGUAGE_OVERRIDE);
    public const string VAPID_PUBLIC_KEY = nameof(VAPID_PUBLIC_KEY);
}

/// <summary>Names of the extension properties the server reads (each constant is the property's name).</summary>
internal static class ExtensionProperty
{
    /// <summary>
    /// As in Legacy, the value is the identifier itself, e.g. EXTGUID holds "EXTGUID", so renaming
    /// any of these three changes the property name the server reads.
    /// </summary>
    public const string EXTGUID = nameof(EXTGUID);
    public const string MOBILENUMBER = nameof(MOBILENUMBER);
    public const string OVERRIDE_ATTACHED_DATA = nameof(OVERRIDE_ATTACHED_DATA);
}
