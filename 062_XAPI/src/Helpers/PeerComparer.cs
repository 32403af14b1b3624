/*
 * Orders call peers for display. Two peers whose types are both at or below Conference sort only
 * by ordinal number. All others sort by XPeerType value, then by number.
 */
using System;
using System.Collections.Generic;

namespace XAPI.Helpers
{
    internal class PeerComparer : IComparer<Models.XPeer>
    {
        public int Compare(Models.XPeer? x, Models.XPeer? y)
        {
            // Also covers two nulls; a single null throws below.
            if (x == y)
            {
                return 0;
            }

            var xType = x?.Type ?? throw new Exception("Unexpected null");
            var yType = y?.Type ?? throw new Exception("Unexpected null");

            if (xType <= Models.XPeerType.Conference && yType <= Models.XPeerType.Conference)
            {
                return string.CompareOrdinal(x!.Number, y!.Number);
            }

            var result = xType - yType;

            if (result == 0)
            {
                if (xType == Models.XPeerType.Parking &&
                    x!.Number?.StartsWith("SP", StringComparison.Ordinal) == true &&
                    y!.Number?.StartsWith("SP", StringComparison.Ordinal) == true)
                {
                    // Parking numbers such as SP9 and SP10 compare by the digits after SP, so SP9
                    // comes before SP10. A suffix that is not an integer makes int.Parse throw.
                    return int.Parse(x.Number[2..]).CompareTo(int.Parse(y.Number[2..]));
                }

                return string.CompareOrdinal(x!.Number, y!.Number);
            }

            return result;
        }
    }
}
