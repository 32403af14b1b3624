/*
 * A flattened view of an inbound rule for reporting. It pairs the rule name, DID and trunk as
 * plain strings with the destinations used in and out of office hours.
 */
using System.Text.Json.Serialization;

using SOLLAVEX.Configuration;
using XAPI.Validators;
using XAPI.Serialization;
using System.Runtime.Serialization;

namespace XAPI.Models
{
  [DataContract(Name = "InboundRuleReport")]
  public record XInboundRuleReport : XSnapshot
  {
    [DataMember]
    
    public string? RuleName { get; set; }

    [DataMember]
    
    public string? DID { get; set; }

    [DataMember]
    
    public string? Trunk { get; set; }

    [DataMember]
    
    public XDestination? InOfficeRouting { get; set; }

    [DataMember]
    
    public XDestination? OutOfficeRouting { get; set; }
  }
}
