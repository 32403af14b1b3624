// Stand-in for the configuration object model: IPhoneSystem members of area Gateways (see PhoneSystem.Gateways.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    Gateway CreateGateway();

    VoipProvider CreateVoipProvider();

    GatewayParameter[] GetGatewayParameters();

    GatewayParameterValue[] GetGatewayParameterValues();

    Codec[] GetCodecs();

    /// <summary>The gateways and VoIP providers.</summary>
    Gateway[] GetGateways();

    GatewayParameter GetGatewayParameterByName(string name);

    Codec GetCodecByRFCName(string rfcName);

    GatewayParameterValue GetGatewayParameterValueByName(string name);

    /// <summary>The gateways that are VoIP providers.</summary>
    VoipProvider[] GetVoipProviders();
}
