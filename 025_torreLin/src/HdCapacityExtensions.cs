/*
 * Derives a global on/off parameter from two source flags: it is set to "1" when either HD_<name>
 * or QUOTA_<name> is "1", and deleted otherwise. It writes only when the derived state differs
 * from the current one. For example, HD_STOP_VM "0" with QUOTA_STOP_VM "1" keeps STOP_VM at "1".
 */
namespace _torreLin
{
    using SOLLAVEX.Configuration;

    static class HdCapacityExtensions
    {
        internal static void UpdateGlobalParam(this IPhoneSystem phoneSystem, string name)
        {
            var hdValue = phoneSystem.GetParameterValue("HD_" + name);
            if (hdValue == null)
            {
                hdValue = "0";
            }

            var quotaValue = phoneSystem.GetParameterValue("QUOTA_" + name) ?? "0";
            var hdState = hdValue == "1" || quotaValue == "1";

            var currentState = phoneSystem.GetParameterValue(name) == "1";
            if (hdState == currentState)
            {
                return;
            }

            if (hdState)
            {
                phoneSystem.SetParameter(name, "1");
                return;
            }

            // A cleared flag is deleted rather than set to "0"; the next call reads the missing
            // value as off.
            phoneSystem.DeleteParameter(name);
        }
    }
}
