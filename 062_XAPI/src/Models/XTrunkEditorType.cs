/*
 * Names the two trunk editor kinds, messaging and VoIP, serialized under TrunkEditorType;
 * Messaging is zero.
 */
using XAPI.Serialization;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "TrunkEditorType")]
    public enum XTrunkEditorType
    {
        [EnumMember]
        Messaging,
        [EnumMember]
        Voip
    }
}
