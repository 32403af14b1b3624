/*
 * Codec lists for local and external calls. Each list must pass StringList with arguments 16 and
 * 255, and also the Codecs validator.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "CodecsSettings")]
    public class XCodecsSettings
    {
        [DataMember]
        [StringList(16, 255)]
        [Codecs]
        public string[]? LocalCodecList { get; set; }

        [DataMember]
        [StringList(16, 255)]
        [Codecs]
        public string[]? ExternalCodecList { get; set; }
    }
}
