/*
 * Numbered result codes for licence operations, running without gaps from NoError (0) to
 * HttpsError_Last_Unknown (48). They cover data and encryption checks, activation and binding, key
 * checks against a server, and HTTPS transport failures.
 */
namespace QuareZa
{
  public enum ErrorType
  {
    /// <summary>
    /// Zero is the only success value and also the enum's default, so an unassigned ErrorType reads
    /// as NoError.
    /// </summary>
    NoError = 0,
    NotInitialized = 1,
    MemoryPatched = 2,
    NotEnoughData = 3,
    NoValidDataProvided = 4,
    NoLicenseRecord = 5,
    Unexpected = 6,
    InvalidEncryption1 = 7,
    InvalidEncryption2 = 8,
    InvalidEncryption3 = 9,
    InvalidEncryption4 = 10,
    InvalidEncryption5 = 11,
    InvalidEncryption6 = 12,
    WrongCRC = 13,
    WrongDataSize = 14,
    ActivationInfoIsAbsent = 15,
    BindingDoesntMatch = 16,
    ActivationIsRequred = 17,
    LicenseKeyIsRequired = 18,
    RequestedVersionIsNotValid = 19,
    MandatoryRequestInfoIsAbsent = 20,
    FailedToGetNetworkAdaptersInfo = 21,
    FailedToFindSuitableNetworkAdapter = 22,
    MissingTrustedStorage = 23,
    InvalidResponseXml = 24,
    MacLimitReached = 25,
    KeyNotEnabled = 26,
    UnknownErpFailure401 = 27,
    KeyNotFound = 28,
    ErpServerError = 29,
    NewKeyMaintenanceIsExpired = 30,
    NewKeyIsExpired = 31,
    NewKeyIsFree = 32,
    OldKeyProductTypeIsDeprecated = 33,
    NewKeyProductTypeIsDeprecated = 34,
    OldKeyIsNotBoundToFqdn = 35,
    NewKeyIsBoundToFqdn = 36,
    /// <summary>
    /// Codes 37 to 47 form the HTTPS transport group, and HttpsError_Last_Unknown (48) follows them
    /// as the highest value.
    /// </summary>
    HttpsError = 37,
    HttpsErr_InvalidHost = 38,
    HttpsErr_ErrorTCP = 39,
    HttpsErr_RecvTimeout = 40,
    HttpsErr_TlsHandshakeFailed = 41,
    HttpsErr_MissingTrustedStorage = 42,
    HttpsErr_InvalidTrustedStorage = 43,
    HttpsErr_InvalidTSLength = 44,
    HttpsErr_InvalidResponseHeader = 45,
    HttpsErr_FailedResponse = 46,
    HttpsErr_InvalidResponse = 47,
    HttpsError_Last_Unknown = 48,
    // Names callers use for the codes above.
    NONE = NoError,
    NEW_LICENSEKEY_IS_NOTFOUND = KeyNotFound,
    NEW_LKEY_ISNOT_ENABLED = KeyNotEnabled,
    NEW_LKEY_MAINT_EXP = NewKeyMaintenanceIsExpired,
    NEW_LKEY_EXPIRED = NewKeyIsExpired,
    NEW_LKEY_IS_FREE = NewKeyIsFree,
    NEW_LKEY_DEPRECATED_PRODTYPE = NewKeyProductTypeIsDeprecated,
    ERR_KEY_BOUNDTO_FQDN = NewKeyIsBoundToFqdn,
    // A code callers use that none above stands for.
    NEW_LKEY_DEPRECATED_ACTPHONE_COUNT = 49,
  }
}
