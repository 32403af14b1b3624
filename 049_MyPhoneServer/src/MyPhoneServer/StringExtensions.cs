/*
 * Passes half the length, rounded down, to MaxLen and appends three asterisks; a null value throws
 * at value.Length.
 */
namespace MyPhoneServer;


public static class StringExtensions
{
    /// <summary>
    /// Provides capability to mask string with '*' chars
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static string Truncate4Log(this string value)
    {
        return GenericUtilsNet.Utilities.MaxLen(value, value.Length / 2) + "***";
    }

    /// <summary>True when the client info names the web client.</summary>
    public static bool IsWebclient(this string clientInfo) =>
        clientInfo != null && clientInfo.Contains("web", StringComparison.OrdinalIgnoreCase);
}
