/*
 * Holds the settings of one gateway as a serializable record that the API reads and writes, with
 * data annotation attributes limiting sizes and formats. Every member is a DataMember, so each one
 * takes part in serialization. Nearly all members are nullable, so a value can be left unset,
 * while Type is required. Three binding arrays share one element type, XGatewayParameterBinding,
 * and each is capped at 100 entries.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using SOLLAVEX.Configuration;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Serialized under the contract name Gateway rather than the CLR name. Record equality compares
/// the array properties by reference, so two gateways with equal codec lists are unequal unless
/// they share the same array.
/// </summary>
[DataContract(Name = "Gateway")]
public record XGateway : XSnapshot
{
    [DataMember]
    [StringList(16, 255)]
    [ConverterIgnore]
    public string[]? Codecs { get; set; }

    [DataMember]
    [MaxLength(100)]
    [ConverterIgnore]
    public XGatewayParameterBinding[]? InboundParams { get; set; }

    [DataMember]
    [MaxLength(100)]
    [ConverterIgnore]
    public XGatewayParameterBinding[]? OutboundParams { get; set; }

    [DataMember]
    [MaxLength(100)]
    [ConverterIgnore]
    public XGatewayParameterBinding[]? SourceIdentification { get; set; }

    [DataMember]
    [MaxLength(100)]
    [ConverterIgnore]
    public XChoice[]? VariableChoices { get; set; }

    [DataMember]
    public bool? DeliverAudio { get; set; }

    [DataMember]
    public bool? DestNumberInRemotePartyIDCalled { get; set; }

    [DataMember]
    public bool? DestNumberInRequestLineURI { get; set; }

    [DataMember]
    public bool? DestNumberInTo { get; set; }

    [DataMember]
    public SRTPModeType? SRTPMode { get; set; }

    [DataMember]
    [LongString]
    public string? Host { get; set; }

    [DataMember]
    [LongString]
    [ConverterIgnore]
    public string? ProxyHost { get; set; }

    [DataMember]
    public bool? Internal { get; set; }

    [DataMember]
    public int? Lines { get; set; }

    [DataMember]
    public MatchingStrategyType? MatchingStrategy { get; set; }

    [DataMember]
    [ShortString]
    [GatewayName]
    public string? Name { get; set; }

    [DataMember]
    [LongString]
    public string? OutboundCallerID { get; set; }

    [DataMember]
    [Port]
    public int? Port { get; set; }

    /// <summary>
    /// Unlike Port, this is typed ushort, so any value already lies within 0 to 65535 without a
    /// validator.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public ushort? ProxyPort { get; set; }

    [DataMember]
    public RequireRegistrationForType? RequireRegistrationFor { get; set; }

    [DataMember]
    public bool? SupportReinvite { get; set; }

    [DataMember]
    public bool? SupportReplaces { get; set; }

    [DataMember]
    [LongString]
    public string? TemplateFilename { get; set; }

    [DataMember]
    [ConverterIgnore]
    public int? TimeBetweenReg { get; set; }

    /// <summary>
    /// Not nullable, so it always holds a value, and an unset one reads as the enum's default.
    /// </summary>
    [DataMember]
    [Required]
    public GatewayType Type { get; set; }

    [DataMember]
    public bool? UseIPInContact { get; set; }

    [DataMember]
    [ConverterIgnore]
    public IPInRegistrationContactType? IPInRegistrationContact { get; set; }

    [DataMember]
    [ConverterIgnore]
    [LongString]
    public string? SpecifiedIPForRegistrationContact { get; set; }
}
