/*
 * Caller ID formatting rule made of a source pattern, a replacement pattern and a priority, with
 * both patterns length-checked by LongString.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "CIDFormatting")]
    public class XCIDFormatting
    {
        [DataMember]
        [LongString]
        public string? SourcePattern { get; set; }

        [DataMember]
        [LongString]
        public string? ReplacePattern { get; set; }

        [DataMember]
        public int? Priority { get; set; }
    }
}
