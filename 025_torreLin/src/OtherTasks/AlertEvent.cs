/*
 * Holds alert records and a header that groups them under an FQDN. Two alerts are equal when their
 * ALERTID and parameters match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _torreLin.OtherTasks
{
    class AlertEvent
    {
        public int ALERTID{get;set;}
        public int ALERTTYPE { get; set; }
        public int UNIQUEID { get; set; }
        public DateTime TIME { get; set; }

        public string MESSAGE { get; set; } = string.Empty;

        public string[] PARAMS { get; set; } = Array.Empty<string>();

        public override int GetHashCode()
        {
            // ALERTID is XORed with the sum of the parameter hashes, so alerts that Equals treats
            // as equal always hash alike.
            return ALERTID ^ PARAMS.Aggregate(0, (h, x) => unchecked(h + x.GetHashCode()));
        }
        public override bool Equals(object obj)
        {
            // Compares this object's PARAMS in order against the other's; MESSAGE, TIME, UNIQUEID
            // and ALERTTYPE play no part.
            if(obj is AlertEvent e2)
            {
                if (ALERTID != e2.ALERTID)
                    return false;

                if (PARAMS.Length != e2.PARAMS.Length)
                    return false;

                for (int i = 0; i < PARAMS.Length; i++)
                {
                    if (PARAMS[i] != e2.PARAMS[i])
                        return false;
                }
                return true;
            }

            return false;
        }
    }
    class AlertEventHeader
    {
        public string FQDN { get; set; } 
        public readonly List<AlertEvent> ALERTS = new List<AlertEvent>();
    }
}
