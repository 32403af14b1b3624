/*
 * Collects warning keys as string constants, each a dotted upper-case key starting with WARNINGS.,
 * many with a further XAPI segment. Being const, each value is copied into every assembly that
 * reads it when that assembly compiles, so a changed value only takes effect in callers that are
 * rebuilt. The class has no state or logic, and the grouping comments only sort the names; they
 * don't change the keys.
 */
namespace ExtensionUtils
{
    public static class Warnings
    {
        /// <summary>
        /// The string is what users of a constant get; renaming a constant leaves the key
        /// unchanged, while editing a string changes the key at every use.
        /// </summary>
        public const string NoMoreNumbersAvailable = "WARNINGS.NO_MORE_NUMBERS_AVAILABLE";
        public const string ContactShouldHaveNameOrCompany = "WARNINGS.CONTACTS_SPECIFY_NAME_SURNAME_COMPANY";
        public const string ContactShouldHavePhoneNumber = "WARNINGS.CONTACTS_SPECIFY_PHONE_NUMBER";
        /// <summary>
        /// Nothing here measures length; the 50 and 255 exist only in the names and key text, as
        /// does the 2048 in StringTooLon2048 below.
        /// </summary>
        public const string StringTooLong50 = "WARNINGS.LENGTH_NOT_MORE_50_CHARS";
        public const string StringTooLong255 = "WARNINGS.LENGTH_NOT_MORE_255_CHARS";
        public const string SupportedMediaFormatWav = "WARNINGS.SUPPORTED_MEDIA_FORMAT_WAV";
        public const string NoSecretDefined = "WARNINGS.NO_SECRET_DEFINED";
        public const string InvalidSecurityCode = "WARNINGS.INVALID_SECURITY_CODE";
        public const string UnableToReachUpdatesServer = "WARNINGS.UNABLE_REACH_UPDATES_SERVER";
        public const string ErrorDownloadingFromUpdatesServer = "WARNINGS.ERROR_DOWNLOADING_FROM_UPDATES_SERVER";

        // xAPI
        public const string StringTooLon2048 = "WARNINGS.XAPI.LENGTH_NOT_MORE_2048_CHARS";
        /// <summary>
        /// From here keys mostly carry the XAPI segment, but not all of them, so check the string:
        /// position under the xAPI comment decides nothing.
        /// </summary>
        public const string InvalidHexCharacter = "WARNINGS.XAPI.INVALID_HEX_CHARACTER";
        public const string Invalid = "WARNINGS.XAPI.INVALID";
        public const string InvalidPinNUmber = "WARNINGS.XAPI.INVALID_PIN_NUMBER";
        public const string NotSupported = "WARNINGS.XAPI.NOT_SUPPORTED";
        /// <summary>
        /// The two downgrade keys differ, USER_ROLE_DOWNGRADE here and OTHER_USER_ROLE_DOWNGRADE
        /// below, so each constant yields its own key.
        /// </summary>
        public const string NotAllowedRoleDowngrade = "WARNINGS.XAPI.USER_ROLE_DOWNGRADE";
        /// <summary>
        /// These two group keys have no XAPI segment even though they sit in the xAPI block;
        /// FaxServerCannotBeDeleted through UserExtensionCannotBeDeleted are the same.
        /// </summary>
        public const string CantDeleteDefaultGroup = "WARNINGS.GROUP_CANNOT_BE_DELETED";
        public const string CantDeleteGroupWithMembers = "WARNINGS.GROUP_WITH_MEMBERS_CANNOT_BE_DELETED";
        public const string NotAllowedOtherUserDowngrade = "WARNINGS.XAPI.OTHER_USER_ROLE_DOWNGRADE";
        public const string InvalidLicenseType = "WARNINGS.XAPI.INVALID_LICENSE_TYPE";
        public const string InvalidPassword = "WARNINGS.XAPI.INVALID_PASSWORD";
        /// <summary>
        /// NotFound and FileNotFound are separate keys, as are Requried and CanNotBeEmptyString, so
        /// a missing value and an empty string give different keys.
        /// </summary>
        public const string NotFound = "WARNINGS.XAPI.NOT_FOUND";
        public const string FileNotFound = "WARNINGS.XAPI.FILE_NOT_FOUND";
        public const string Requried = "WARNINGS.XAPI.REQUIRED";
        public const string CanNotBeEmptyString = "WARNINGS.XAPI.CAN_NOT_BE_EMPTY_STRING";
        public const string Duplicate = "WARNINGS.XAPI.DUPLICATE";
        /// <summary>
        /// The key text reads ALREADY_IN_USE, so searching key text by the constant's name won't
        /// find it; Expired and ALREADY_EXPIRED work the same way.
        /// </summary>
        public const string InUse = "WARNINGS.XAPI.ALREADY_IN_USE";
        public const string PlaylistInUse = "WARNINGS.XAPI.PLAYLIST_IN_USE";
        public const string OutOfTheRange = "WARNINGS.XAPI.OUT_OF_THE_RANGE";
        public const string TooManyPhones = "WARNINGS.XAPI.TOO_MANY_PHONES";
        public const string TooManySBC = "WARNINGS.XAPI.TOO_MANY_SBC";
        public const string ForbiddenChange = "WARNINGS.XAPI.FORBIDDEN_CHANGE";
        public const string FaxServerCannotBeDeleted = "WARNINGS.FAX_SERVER_CANNOT_BE_DELETED";
        public const string OperatorCannotBeDeleted = "WARNINGS.OPERATOR_CANNOT_BE_DELETED";
        public const string UserExtensionCannotBeDeleted = "WARNINGS.USER_EXTENSION_CANNOT_BE_DELETED";

        public const string NumberIgnored = "WARNINGS.XAPI.NUMBER_IGNORED";
        public const string InvalidPath = "WARNINGS.XAPI.INVALID_PATH";
        public const string ContainsSpaces = "WARNINGS.XAPI.PATH_SHOULD_NOT_CONTAIN_SPACES";
        public const string InvalidCredentials = "WARNINGS.XAPI.INVALID_CREDENTIALS";
        /// <summary>
        /// There is one connection key per transport (FTP, SMB, SFTP and Google bucket), so the key
        /// alone shows which transport was meant.
        /// </summary>
        public const string FtpConnectionFaild = "WARNINGS.XAPI.CANNOT_CONNECT_FTP";
        public const string SmbConnectionFaild = "WARNINGS.XAPI.CANNOT_CONNECT_SMB";
        public const string SftpConnectionFaild = "WARNINGS.XAPI.CANNOT_CONNECT_SFTP";
        public const string GbConnectionFaild = "WARNINGS.XAPI.CANNOT_CONNECT_GOOGLE_BUCKET";
        public const string PlaylistNoSource = "WARNINGS.XAPI.PLAYLIST_NO_SOURCE";
        public const string NoUsersInTeams = "WARNINGS.XAPI.NO_USERS_IN_TEAMS";

        public const string InvalidFileFormat = "WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT";

        /// <summary>
        /// CSV keys have no XAPI segment; CsvRequiredColumnsNotFound and CsvHeaderNotFound share
        /// the WRONG_CSV_FILE_REQUIRED_ prefix but are distinct keys.
        /// </summary>
        public const string CsvInvalidFileFormat = "WARNINGS.CSV_INVALID_FILE_FORMAT";
        public const string CsvLineCorrupted = "WARNINGS.CSV_LINE_CORRUPTED";
        public const string CsvRequiredColumnsNotFound = "WARNINGS.WRONG_CSV_FILE_REQUIRED_COLUMNS_NOT_FOUND";
        public const string CsvImportLimitReached = "WARNINGS.CSV_IMPORT_LIMIT_REACHED";
        public const string CsvHeaderNotFound = "WARNINGS.WRONG_CSV_FILE_REQUIRED_HEADER_NOT_FOUND";

        public const string FileIsTooLarge = "WARNINGS.XAPI.FILE_IS_TOO_LARGE";

        /// <summary>
        /// Three separate certificate keys: name mismatch, expiry, and a private key that doesn't
        /// match the certificate.
        /// </summary>
        public const string SbcCertificateFqdnMismatch = "WARNINGS.XAPI.SBC_CERT_FQDN_MISMATCH";
        public const string SbcCertificateExpired = "WARNINGS.XAPI.SBC_CERT_EXPIRED";
        public const string SbcCertificatePrivateKeyMismatch = "WARNINGS.XAPI.SBC_KEY_CERT_MISMATCH";

        public const string NonExistentExtensionNumber = "WARNINGS.XAPI.NON_EXISTENT_EXT_NUMBER";

        public const string McmModeRequired = "WARNINGS.XAPI.MCM_MODE_REQUIRED";

        /// <summary>
        /// The key text has no underscore between INTERNATIONAL and PREFIX, and neither this key
        /// nor the next has the XAPI segment.
        /// </summary>
        public const string InternationalPreffixIsMissing = "WARNINGS.INTERNATIONALPREFIX_IS_MISSING";

        public const string TimeZoneIdIsMissing = "WARNINGS.TIMEZONEID_IS_MISSING";

        public const string ChatLogIsDisabled = "WARNINGS.XAPI.CHAT_LOG_IS_DISABLED";

        public const string WakeUpIVRExists = "WARNINGS.WAKEUP_IVR_EXISTS";
        public const string RingGroupEnablePaging = "WARNINGS.RING_GROUP_ENABLE_PAGING";

        public const string Create1TrunkEmergency = "WARNINGS.XAPI.CREATE_1_SIP_TRUCK_EMERGENCY";

        // teams talk
        public const string DeletingInProgress = "WARNINGS.DELETING_ALREADY_IN_PROGRESS";

        public const string InvalidIpMask = "WARNINGS.INVALID_IP_MASK";

        // backups
        public const string TooManyBackups = "WARNINGS.TOO_MANY_BACKUPS";
        public const string BackupLocationConfigError = "WARNINGS.BACKUP_LOCATION_CONFIG_ERROR";
        public const string BackupNotFoundOrInvalid = "WARNINGS.BACKUP_NOT_FOUND_OR_INVALID";

        // Call Flows
        public const string InvalidCallFlowFile = "WARNINGS.INVALID_CALL_FLOW_FILE";
        /// <summary>
        /// Expired sits in the Call Flows block by position only; its key, ALREADY_EXPIRED, names
        /// no call flow.
        /// </summary>
        public const string Expired = "WARNINGS.ALREADY_EXPIRED";
        public const string CallFlowMustBeAlphanumeric = "WARNINGS.CALL_FLOW_MUST_BE_ALPHANUMERIC";

        // Message Extractor
        public const string ExtractingOutsideDestinationDir = "WARNINGS.EXTRACTING_OUTSIDE_THE_DESTINATION_DIRECTORY";

        public const string InvalidENL = "WARNINGS.INVALID_EXTENSION_NUMBER_LENGTH";
        public const string DnCanNotBeUsed = "WARNINGS.DN_NUMBER_CANNOT_BE_USED";

        // Localhost Traffic Capture Service
        public const string WiresharkNotFound = "WARNINGS.WIRESHARK_NOT_FOUND";
        /// <summary>
        /// The capture keys, like all the others from here to the end, start with WARNINGS.
        /// directly.
        /// </summary>
        public const string CaptureLocalhostNotAllowed = "WARNINGS.CAPTURE_LOCALHOST_NOT_ALLOWED";
        public const string CaptureOngoing = "WARNINGS.CAPTURE_ONGOING";

        // Delete Trunk
        public const string EmergencyBoundTrunkCanNotBeDeleted = "WARNINGS.CANNOT_DELETE_TRUNKS_BINDED_ERMERGENCY_NUMBER";

        // black list
        public const string BlackListNumberLimitExceeded = "WARNINGS.BLACKLIST_NUMBER_LIMIT_EXCEEDED";

        public const string DoubleQuotesNotAllowed = "WARNINGS.DOUBLE_QUOTES_NOT_ALLOWED";

        // MCU
        public const string MCURequestAlreadyInProgress = "WARNINGS.MCU_REQUEST_ALREADY_IN_PROGRESS";
        /// <summary>
        /// The MCU keys share the WARNINGS.MCU_ prefix; a request that is in progress, not found or
        /// timed out each has its own key.
        /// </summary>
        public const string MCULimitReached = "WARNINGS.MCU_LIMIT_REACHED";
        public const string MCUWebmeetingBridgeNotFound = "WARNINGS.MCU_WEBMEETING_BRIDGE_NOT_FOUND";
        public const string MCURequestNotFound = "WARNINGS.MCU_REQUEST_NOT_FOUND";
        public const string MCURequestTimeout = "WARNINGS.MCU_REQUEST_TIMEOUT";
    }
}
