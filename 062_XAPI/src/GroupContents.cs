/*
 * Holds named string lists grouped by kind, each one starting empty so callers can add entries
 * without null checks.
 */
using System.Collections.Generic;

namespace XAPI
{
    internal class GroupContents
    {
        public List<string> Fxs = new List<string>();
        public List<string> Extensions = new List<string>();
        public List<string> RingGroups = new List<string>();
        public List<string> Queues = new List<string>();
        public List<string> IVRs = new List<string>();
        public List<string> Trunks = new List<string> ();

        public List<string> OutboundRules = new List<string>();

        public List<string> InboundRules = new List<string>();

    }
}
