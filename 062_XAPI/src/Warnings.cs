/*
 * The warning keys the administration API answers with (model-state errors and problem answers),
 * as constants; the API description lists them, with ExtensionUtils.Warnings's, as the values of
 * Pbx.Warnings.
 */
namespace XAPI;

/// <summary>
/// Holds the API's warning keys as compile-time string constants. Each value is "WARNINGS.XAPI."
/// followed by the member's name in upper snake case; for example, OutOfTheRange gives
/// "WARNINGS.XAPI.OUT_OF_THE_RANGE". Because these are const, any assembly that reads them has the
/// text compiled into it, so changing a value takes effect there only after that assembly is
/// rebuilt.
/// </summary>
public static class Warnings
{
    public const string AlreadyInUse = "WARNINGS.XAPI.ALREADY_IN_USE";
    public const string CannotConnectFtp = "WARNINGS.XAPI.CANNOT_CONNECT_FTP";
    public const string CannotConnectGoogleBucket = "WARNINGS.XAPI.CANNOT_CONNECT_GOOGLE_BUCKET";
    public const string CannotConnectSftp = "WARNINGS.XAPI.CANNOT_CONNECT_SFTP";
    public const string CannotConnectSmb = "WARNINGS.XAPI.CANNOT_CONNECT_SMB";
    public const string CanNotBeEmptyString = "WARNINGS.XAPI.CAN_NOT_BE_EMPTY_STRING";
    public const string ChatLogIsDisabled = "WARNINGS.XAPI.CHAT_LOG_IS_DISABLED";
    public const string Create1SipTruckEmergency = "WARNINGS.XAPI.CREATE_1_SIP_TRUCK_EMERGENCY";
    /// <summary>
    /// VALIDATION.ERRORS.DUPLICATE_TITLE is a separate key with a different prefix. A client that
    /// matches keys by their exact text will not treat the two as the same.
    /// </summary>
    public const string Duplicate = "WARNINGS.XAPI.DUPLICATE";
    public const string FileFormatIsIncorrect = "WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT";
    public const string FileIsTooLarge = "WARNINGS.XAPI.FILE_IS_TOO_LARGE";
    public const string FileNotAccessible = "WARNINGS.XAPI.FILE_NOT_ACCESSIBLE";
    public const string FileNotFound = "WARNINGS.XAPI.FILE_NOT_FOUND";
    public const string ForbiddenChange = "WARNINGS.XAPI.FORBIDDEN_CHANGE";
    /// <summary>
    /// The attributes in XAPI.Validators set their ErrorMessage to this same text as a string
    /// literal, not through this constant. If this value changes, their messages will stay on the
    /// old key.
    /// </summary>
    public const string Invalid = "WARNINGS.XAPI.INVALID";
    public const string InvalidCredentials = "WARNINGS.XAPI.INVALID_CREDENTIALS";
    public const string InvalidFileName = "WARNINGS.XAPI.INVALID_FILE_NAME";
    public const string InvalidHexCharacter = "WARNINGS.XAPI.INVALID_HEX_CHARACTER";
    public const string InvalidPassword = "WARNINGS.XAPI.INVALID_PASSWORD";
    public const string InvalidPath = "WARNINGS.XAPI.INVALID_PATH";
    public const string InvalidPinNumber = "WARNINGS.XAPI.INVALID_PIN_NUMBER";
    public const string InvalidTimezone = "WARNINGS.XAPI.INVALID_TIMEZONE";
    public const string McmModeRequired = "WARNINGS.XAPI.MCM_MODE_REQUIRED";
    public const string NotFound = "WARNINGS.XAPI.NOT_FOUND";
    public const string NoUsersInTeams = "WARNINGS.XAPI.NO_USERS_IN_TEAMS";
    public const string NumberIgnored = "WARNINGS.XAPI.NUMBER_IGNORED";
    public const string OtherUserRoleDowngrade = "WARNINGS.XAPI.OTHER_USER_ROLE_DOWNGRADE";
    public const string OutboundRulesLimitReached = "WARNINGS.XAPI.OUTBOUND_RULES_LIMIT_REACHED";
    public const string OutOfTheRange = "WARNINGS.XAPI.OUT_OF_THE_RANGE";
    public const string PathShouldNotContainSpaces = "WARNINGS.XAPI.PATH_SHOULD_NOT_CONTAIN_SPACES";
    public const string PlaylistInUse = "WARNINGS.XAPI.PLAYLIST_IN_USE";
    public const string PlaylistNoSource = "WARNINGS.XAPI.PLAYLIST_NO_SOURCE";
    /// <summary>
    /// VALIDATION.REQUIRED holds "VALIDATION.REQUIRED", which is not this key. The two cannot
    /// replace each other wherever a key is compared as text.
    /// </summary>
    public const string Required = "WARNINGS.XAPI.REQUIRED";
    public const string SbcCertExpired = "WARNINGS.XAPI.SBC_CERT_EXPIRED";
    public const string SbcCertFqdnMismatch = "WARNINGS.XAPI.SBC_CERT_FQDN_MISMATCH";
    public const string SbcKeyCertMismatch = "WARNINGS.XAPI.SBC_KEY_CERT_MISMATCH";
    public const string TooManyPrompts = "WARNINGS.XAPI.TOO_MANY_PROMPTS";
    public const string TooManySbc = "WARNINGS.XAPI.TOO_MANY_SBC";
    public const string TooManyTrunks = "WARNINGS.XAPI.TOO_MANY_TRUNKS";
    public const string UserRoleDowngrade = "WARNINGS.XAPI.USER_ROLE_DOWNGRADE";
}
