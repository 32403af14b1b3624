/*
 * Captures which party a connection is talking to, so call states can be compared by value. The
 * constructor fills the peer fields only when exactly one other party is connected, and Equals and
 * GetHashCode cover all four fields.
 */
using System.Linq;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
    public class OmCallInfo
    {
        internal OmCallInfo()
        {
        }
        public string PeerUser { get; internal set; }
        public string PeerDispName { get; internal set; }
        public string ToUser { get; internal set; }
        public bool Populated { get; internal set; }

        /// <summary>
        /// ToUser is set before the peer check, so it stays set even when Populated ends up false.
        /// For example, two connected polling agents give two peers, and only ToUser is filled.
        /// Exceptions are swallowed, leaving whatever fields were already assigned.
        /// </summary>
        internal OmCallInfo(SOLLAVEX.Configuration.ActiveConnection ac)
        {
            try
            {
                ToUser = ac.DN.Number;
                ActiveConnection[] connsPeers = ac.OtherCallParties.Where(x=>x.Status==ConnectionStatus.Connected).ToArray();//Talking: there are cases when two polling agents answered at the same time. External or internal caller's CallActiveState should not to be taken into account then
                if (connsPeers.Length==1)
                {
                    var peer = connsPeers[0];
                    // External lines and IVRs are identified by ExternalParty; other peers by DN
                    // number, falling back to ExternalParty when DN is null.
                    if (peer.DN is ExternalLine || peer.DN is IVR)
                    {
                        PeerUser = peer.ExternalParty;
                    }
                    else
                    {
                        PeerUser = peer.DN?.Number ?? peer.ExternalParty;
                    }
                    PeerDispName = peer["caller_name"];
                    // A null or empty caller_name falls back to lookup_displayname, then to an
                    // empty string.
                    if (string.IsNullOrEmpty(PeerDispName))
                    {
                        PeerDispName = peer["lookup_displayname"] ?? "";
                    }
                    Populated = true;
                }
            }
            catch
            {
            }
        }

        public override string ToString()
        {
            return $"OmCallInfo. ToUser={ToUser}, PeerUser={PeerUser}, PeerDispName={PeerDispName}, Populated={Populated}";
        }

        public override bool Equals(object obj)
        {
            if (obj is not OmCallInfo i)
            {
                return false;
            }
            return Populated == i.Populated && ToUser == i.ToUser && PeerUser == i.PeerUser && PeerDispName == i.PeerDispName;
        }

        public override int GetHashCode()
        {
            // XOR of the field hashes, with 0 for null strings, so objects that compare equal get
            // equal hashes.
            return Populated.GetHashCode() ^ (ToUser?.GetHashCode() ?? 0) ^ (PeerUser?.GetHashCode() ?? 0) ^ (PeerDispName?.GetHashCode() ?? 0);
        }
    }
}
