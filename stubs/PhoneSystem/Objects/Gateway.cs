// Stand-in for the configuration object model: a gateway or provider that external lines use.
namespace SOLLAVEX.Configuration;

public class Gateway : OMObject
{
    public GatewayType Type { get => Get<GatewayType>(); set => Set(value); }

    public string Name { get => Get<string>(); set => Set(value); }

    /// <summary>Template file the gateway was made from.</summary>
    public string TemplateFilename { get => Get<string>(); set => Set(value); }

    public string Host { get => Get<string>(); set => Set(value); }

    public int Port { get => Get<int>(); set => Set(value); }

    public int Lines { get => Get<int>(); set => Set(value); }

    public bool SupportReinvite { get => Get<bool>(); set => Set(value); }

    public bool SupportReplaces { get => Get<bool>(); set => Set(value); }

    public bool DeliverAudio { get => Get<bool>(); set => Set(value); }

    public bool Internal { get => Get<bool>(); set => Set(value); }

    public bool UseIPInContact { get => Get<bool>(); set => Set(value); }

    public bool DestNumberInTo { get => Get<bool>(); set => Set(value); }

    public bool DestNumberInRequestLineURI { get => Get<bool>(); set => Set(value); }

    public bool DestNumberInRemotePartyIDCalled { get => Get<bool>(); set => Set(value); }

    public string OutboundCallerID { get => Get<string>(); set => Set(value); }

    public RequireRegistrationForType RequireRegistrationFor { get => Get<RequireRegistrationForType>(); set => Set(value); }

    public MatchingStrategyType MatchingStrategy { get => Get<MatchingStrategyType>(); set => Set(value); }

    public SRTPModeType SRTPMode { get => Get<SRTPModeType>(); set => Set(value); }

    public Codec[] Codecs { get => GetRefs<Codec>(); set => SetRefs(value); }

    public GatewayParameterBinding[] SourceIdentification { get => GetChildren<GatewayParameterBinding>(); set => SetChildren(value); }

    public GatewayParameterBinding[] InboundParams { get => GetChildren<GatewayParameterBinding>(); set => SetChildren(value); }

    public GatewayParameterBinding[] OutboundParams { get => GetChildren<GatewayParameterBinding>(); set => SetChildren(value); }

    /// <summary>Values chosen for the variables of the gateway's template, by variable name (%%NAME%%).</summary>
    public Dictionary<string, string> VariableChoices { get => Get<Dictionary<string, string>>() ?? new(); set => Set(value); }

    /// <summary>A binding of this gateway (set it into one of the binding lists to keep it).</summary>
    public GatewayParameterBinding CreateGatewayParameterBinding(GatewayParameter param, GatewayParameterValue value, string custom = null) =>
        new() { Param = param, Value = value, CustomValue = custom };

    public ExternalLine[] GetExternalLines() => ID == 0 ? [] : Root.GetAll<ExternalLine>().Where(l => l.Gateway?.ID == ID).ToArray();
}
