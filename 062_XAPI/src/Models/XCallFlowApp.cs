/*
 * A scripted call-flow application derived from XDN, carrying its script source, name,
 * registration flag, routing type and trunk, plus compilation outcome fields. The name must pass
 * the ShortString, NotEmptyString and CallFlowName checks. ScriptCode is bounded by MaxLengthVar,
 * which takes 400000 as its numeric argument.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name="CallFlowApp")]
    public record XCallFlowApp : Models.XDN
    {
        [DataMember]
        public bool? CompilationSucceeded { get; set; }

        [DataMember]
        public bool? InvalidScript { get; set; }

        [DataMember]
        public string CompilationResult { get; set; }

        [DataMember]
        public System.DateTimeOffset? CompilationLastSuccess { get; set; }

        [DataMember]
        [ShortString]
        [NotEmptyString]
        [CallFlowName]
        public string Name { get; set; }

        [DataMember]
        public bool? IsRegistered { get; set; }

        [DataMember]
        [MaxLengthVar("SCRIPT_CODE_MAX_LENGTH", 400000)]
        public string ScriptCode { get; set; }

        [DataMember]
        public string RejectedCode { get; set; }

        [DataMember]
        public CfaRoutingType? RoutingType { get; set; }

        [DataMember]
        public XTrunk Trunk { get; set; }
    }
}
