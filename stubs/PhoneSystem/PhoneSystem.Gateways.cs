// Stand-in for the configuration object model: gateways, providers, their parameters and the codecs.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    /// <summary>A new (unsaved) gateway.</summary>
    public Gateway CreateGateway() => New<Gateway>();

    /// <summary>A new (unsaved) VoIP provider.</summary>
    public VoipProvider CreateVoipProvider() => New<VoipProvider>();

    public GatewayParameter[] GetGatewayParameters() => GetAll<GatewayParameter>();

    public GatewayParameterValue[] GetGatewayParameterValues() => GetAll<GatewayParameterValue>();

    public Codec[] GetCodecs() => GetAll<Codec>();

    public Gateway[] GetGateways() => GetAll<Gateway>();

    public GatewayParameter GetGatewayParameterByName(string name) => GetGatewayParameters().FirstOrDefault(p => p.Name == name);

    public GatewayParameterValue GetGatewayParameterValueByName(string name) => GetGatewayParameterValues().FirstOrDefault(v => v.Name == name);

    public VoipProvider[] GetVoipProviders() => GetAll<VoipProvider>();

    public Codec GetCodecByRFCName(string rfcName) => GetCodecs().FirstOrDefault(c => c.RFCName == rfcName);
}
