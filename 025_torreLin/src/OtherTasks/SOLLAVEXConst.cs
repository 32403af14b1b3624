/*
 * Names of extension properties the workers read.
 */
namespace _torreLin.OtherTasks;

internal static class SOLLAVEXConst
{
    /// <summary>"1": the extension gets a mail for each missed call (set from the extension's settings).</summary>
    public const string SendMailOnMissedCallPropName = "EMAILMISSEDCALL";
}
