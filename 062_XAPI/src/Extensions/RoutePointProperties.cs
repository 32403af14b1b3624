/*
 * Declares the named parameters kept on a route point and manages its app secret. Each parameter
 * object pairs a storage key with a description and a default. Generate creates a random password,
 * stores only its hash under APPSECRET and hands the plain text back once. CheckPassword later
 * checks a caller's password against that stored hash.
 */
using ConfigurationManagementModel;
using ExtensionUtils.Passwords;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI.Extensions;

public static class RoutePointProperties
{
    public static readonly BoolParameterObj XAPI_ENABLED = new(nameof(XAPI_ENABLED), "", false);
    public static readonly BoolParameterObj CALL_CONTROL_ENABLED = new(nameof(CALL_CONTROL_ENABLED), "", false);

    /// <summary>
    /// Stored under the key "TYPE", not under the field's name.
    /// </summary>
    public static readonly EnumValueParameterObj<XRoutePointType> CF_APP_TYPE =
        new("TYPE", "", XRoutePointType.CallFlowApp);

    /// <summary>
    /// Defaults to null, so a route point never used has no value.
    /// </summary>
    public static readonly DateTimeOffsetParameterObj CF_LAST_USED = new(nameof(CF_LAST_USED), "", null);
    /// <summary>
    /// Stored under the key "DNLIST", not under the field's name.
    /// </summary>
    public static readonly StringParameterObj PEERS = new("DNLIST", "", string.Empty);

    public static readonly StringParameterObj CF_APP_NAME =
        new(nameof(CF_APP_NAME), "CFA name in case it differs from Number", string.Empty);

    public static readonly EnumNameParameterObj<CfaRoutingType> CF_APP_ROUTING_TYPE =
        new(nameof(CF_APP_ROUTING_TYPE), "Routing type to CFA: DialCode/Forward/Trunk", CfaRoutingType.DialCode);

    public static readonly StringParameterObj CF_APP_TRUNK_DN =
        new(nameof(CF_APP_TRUNK_DN), "DN of the connected trunk in case of Routing type = Trunk", string.Empty);

    public static readonly BoolParameterObj COMPILATION_SUCCEEDED =
        new(nameof(COMPILATION_SUCCEEDED), "Is last call flow script compilation successful", false);

    public static readonly DateTimeOffsetParameterObj COMPILATION_LAST_SUCCESS =
        new(nameof(COMPILATION_LAST_SUCCESS), "Time of last call flow  script compilation success", null);

    public static readonly StringParameterObj COMPILATION_RESULT =
        new(nameof(COMPILATION_RESULT), "Last call flow script compilation result description", string.Empty);

    public static readonly BoolParameterObj INVALID_SCRIPT =
        new(nameof(INVALID_SCRIPT), "Is last call flow script compilation failure because of invalid script", false);

    public static readonly StringParameterObj REJECTED_CODE =
        new(nameof(REJECTED_CODE), "Last call flow script compilation reject code", string.Empty);

    private const string RoutePointSecret = "APPSECRET";

    /// <summary>
    /// Only the hash from GetPasswordHash with SecretType.Generic is written; the plain password is
    /// not kept on the route point.
    /// </summary>
    private static void SetPassword(this RoutePoint routePoint, IPhoneSystem phoneSystem, string newPassword)
    {
        routePoint.SetProperty(RoutePointSecret, phoneSystem.GetPasswordHash(newPassword, SecretType.Generic));
    }

    public static string Generate(this RoutePoint routePoint, IPhoneSystem phoneSystem)
    {
        // Minimum and maximum length are both 32, so the password always has exactly 32
        // characters, drawn only from lowercase letters.
        var newPassword = PasswordGenerator.GenerateRandomPassword(32, 32,
            PasswordGenerationOptions.IncludeLowercaseLetters);
        // The hash must be saved before the plain text is returned, or the caller would hold a
        // secret that CheckPassword cannot match.
        SetPassword(routePoint, phoneSystem, newPassword);
        return newPassword;
    }

    public static bool CheckPassword(this RoutePoint routePoint, IPhoneSystem phoneSystem, string password)
    {
        // The lambda lets ValidatePassword write a new hash through SetPassword; whether and when
        // it runs is decided inside ValidatePassword.
        return phoneSystem.ValidatePassword(password, SecretType.Generic, routePoint.GetPropertyValue(RoutePointSecret),
            pwd => SetPassword(routePoint, phoneSystem, pwd));
    }
}
