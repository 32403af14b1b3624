/*
 * Which mail server sends the phone system's mail: its own relay, a custom server, Microsoft 365 or Google Workspace.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "MailServerType")]
    public enum XMailServerType
    {
        [EnumMember]
        Sollavex,
        [EnumMember]
        Custom,
        [EnumMember]
        MS365,
        [EnumMember]
        GoogleWorkspace
    }
}
