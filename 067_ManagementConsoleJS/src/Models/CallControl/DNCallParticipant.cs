/*
 * Builds flat, serializable snapshots of a DN's active connections. GetDNParticipants maps each
 * connection through ToCallParticipant, which passes null through as null. The private constructor
 * reads the connection and its party connection, putting an empty string or "None" in place of
 * missing optional values.
 */
using System.Text.Json.Serialization;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Models.CallControl
{

    // Call participants of the given DN
    public class DNCallParticipant
    {

        //return array of DN call call participants
        internal static DNCallParticipant[] GetDNParticipants(DN dn)
        {
            // OfType<DNCallParticipant> drops the nulls that ToCallParticipant can return, so the
            // array holds no null entries.
            return
                dn.GetActiveConnections()
                    .Select(x => ToCallParticipant(x))
                    .OfType<DNCallParticipant>()
                    .ToArray();
        }
        internal static DNCallParticipant ToCallParticipant(ActiveConnection ac)
        {
            if (ac == null) return null;
            return new DNCallParticipant(ac);
        }

        private  DNCallParticipant(ActiveConnection ac)
        {
            // The party connection is disposed when the block ends, so every field read from it is
            // taken inside. The null-conditional reads give empty or "None" values when there is
            // no other party.
            using (var partyCon = ac.GetPartyConnection())
            {

                Id = ac.ID;
                Status = ac.Status.ToString();
                DN = ac.DN.Number;
                Party_caller_name = partyCon?["sip_displayname"] ?? "";
                Party_dn = partyCon?.DN?.Number ?? "";
                Party_did = ac["inbound_did"] ?? "";
                Party_caller_id = ac.ExternalParty ?? "";
                // Types are reported by runtime class name, so each DN subclass shows its own
                // name. "None" is used when there is no party DN.
                Party_dn_type = partyCon?.DN?.GetType().Name ?? "None";
                // Unlike the neighbouring fields, this value has no ?? fallback and is taken as
                // the indexer returns it.
                Device_id = ac["devcontact"];
                // True only when the directcallctrl value is exactly the string "1"; any other
                // value gives false.
                Direct_control = ac["directcallctrl"] == "1";
                Originated_by_dn = ac.OriginatedBy?.Number ?? "";
                Originated_by_type = ac.OriginatedBy?.GetType().Name ?? "None";
                Referred_by_dn = ac.ReferredByDN?.Number ?? "";
                // The referrer's type comes from its full snapshot, not from the ReferredByDN
                // object itself as the other types do.
                Referred_by_type = ac.ReferredByDN?.GetFullSnapshot()?.GetType().Name ?? "None";
                On_behalf_of_dn = ac.OnBehalfOf?.Number ?? "";
                On_behalf_of_type = ac.OnBehalfOf?.GetType().Name ?? "None";
                Callid = ac.CallID;
                Legid = ac.CallConnectionID;
            }
        }
        [JsonPropertyName("id")]
        public int Id { get; set; }
        [JsonPropertyName("status")]
        public string Status {  get; set; }
        [JsonPropertyName("dn")]
        public string DN {  get; set; }
        [JsonPropertyName("party_caller_name")]
        public string Party_caller_name { get; set; }
        [JsonPropertyName("party_dn")]
        public string Party_dn { get; set; }
        [JsonPropertyName("party_caller_id")]
        public string Party_caller_id { get; set; }
        [JsonPropertyName("party_did")]
        public string Party_did { get; set; }
        [JsonPropertyName("device_id")]
        public string Device_id { get; set; }
        [JsonPropertyName("party_dn_type")]
        public string Party_dn_type { get; set; }
        [JsonPropertyName("direct_control")]
        public bool Direct_control { get; set; }
        [JsonPropertyName("originated_by_dn")]
        public string Originated_by_dn { get; set; }
        [JsonPropertyName("originated_by_type")]
        public string Originated_by_type { get; set; }
        [JsonPropertyName("referred_by_dn")]
        public string Referred_by_dn { get; set; }
        [JsonPropertyName("referred_by_type")]
        public string Referred_by_type { get; set; }
        [JsonPropertyName("on_behalf_of_dn")]
        public string On_behalf_of_dn { get; set; }
        [JsonPropertyName("on_behalf_of_type")]
        public string On_behalf_of_type { get; set; }
        [JsonPropertyName("callid")]
        public int Callid { get; set; }
        [JsonPropertyName("legid")]
        public int Legid { get; set; }
    }

}
