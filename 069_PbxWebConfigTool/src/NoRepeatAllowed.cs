/*
 * Implements IAllowedRepeatRequest by refusing every repeat request, whatever object is passed,
 * including null.
 */
using PostInstall;

namespace PbxWebConfigTool
{
#pragma warning disable RS0016 // Add public types and members to the declared API
    public class NoRepeatAllowed : IAllowedRepeatRequest
#pragma warning restore RS0016 // Add public types and members to the declared API
    {
        public bool IsSemiIntallationRepeatAllowed(object request)
            => false;
    }
}
