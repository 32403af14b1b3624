/*
 * Tells whether the current call falls in a holiday or office-hours period by reading the phone
 * system's time-based routing for a reference number.
 */
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlow.CFD
{
    public class OfficeHoursManager
    {
        private readonly ICall _myCall;

        public OfficeHoursManager(ICall myCall)
        {
            _myCall = myCall;
        }

        public bool IsHoliday()
        {
            // The call's own DN is used when it has a primary group membership; otherwise the
            // group named __DEFAULT__ is used.
            var referenceDn = ((ActiveConnection)_myCall).DN.GroupMembership.Any(x => x.IsPrimary) ? ((ActiveConnection)_myCall).DN : PhoneSystem.Root.GetGroupByName("__DEFAULT__");
            // True only when the routing reason is exactly Holiday.
            return referenceDn.GetTimeBasedRoutingInfo().reason == CallControlAPI.DivertReason.Holiday;
        }

        public bool IsOfficeHours()
        {
            var referenceDn = ((ActiveConnection)_myCall).DN.GroupMembership.Any(x => x.IsPrimary) ? ((ActiveConnection)_myCall).DN : PhoneSystem.Root.GetGroupByName("__DEFAULT__");
            return referenceDn.GetTimeBasedRoutingInfo().reason == CallControlAPI.DivertReason.OfficeHours;
        }
    }
}
