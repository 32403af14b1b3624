/*
 * Allows a repeated request only when it is a LicenseRequest, PortRequest or
 * BackupPasswordRequest, subclasses included; anything else, null too, is refused.
 */
namespace PostInstall
{
    public class ConsoleAllowedRepeats : IAllowedRepeatRequest
    {
        public bool IsSemiIntallationRepeatAllowed(object request)
        {
            if (request is LicenseRequest) return true;
            if (request is PortRequest) return true;
            if (request is BackupPasswordRequest) return true;
            return false;
        }
    }
}
