/*
 * Returns one page of external accounts, with NextPageToken for the next page; both members start
 * null.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "ExternalAccountsPage")]
    public class XExternalAccountsPage
    {
        [DataMember]
        public string NextPageToken { get; set; }

        [DataMember]
        public XExternalAccount[] Users { get; set; }
    }
}
