/*
 * Wraps a single nullable UpdateType so it can be sent as a data contract.
 */
using ProductUpdater.Utilities;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "VersionUpdateType")]
    public class XVersionUpdateType
    {
        [DataMember]
        public UpdateType? Type { get; set; }
    }
}
