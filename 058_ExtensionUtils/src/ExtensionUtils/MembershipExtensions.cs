/*
 * Membership checks: an IVR is hidden for groups when it's hidden, or a holiday IVR in
 * multi-company mode.
 */
using ExtensionUtils.Ivr;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public static class MembershipExtensions
    {
        public static bool IsGroupHiddenIVR(this IVR ivr, bool isMulticompanyMode)
            => IvrUtils.IsHiddenIVR(ivr) || (isMulticompanyMode && IvrUtils.IsHolidayIvr(ivr));

        public static bool IsAllowed(this DN dn, int[] groupIds)
        {
            // A group passes on its own ID; any other DN passes through a non-hidden membership in
            // a listed group.
            if (dn is not Group)
                return dn.GroupMembership
                    .Any(member => !member.IsHidden() && groupIds.Contains(member.Group.ID));
            else return groupIds.Contains(dn.ID);
        }
    }
}
