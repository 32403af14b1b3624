// Stand-in for the configuration object model: a gateway that is a VoIP provider (SIP trunk).
namespace SOLLAVEX.Configuration;

public class VoipProvider : Gateway
{
    public string ProxyHost { get => Get<string>(); set => Set(value); }

    public int ProxyPort { get => Get<int>(); set => Set(value); }

    public int TimeBetweenReg { get => Get<int>(); set => Set(value); }

    public IPInRegistrationContactType IPInRegistrationContact { get => Get<IPInRegistrationContactType>(); set => Set(value); }

    public string SpecifiedIPForRegistrationContact { get => Get<string>(); set => Set(value); }

    public string StunServerHost { get => Get<string>(); set => Set(value); }

    public int StunServerPort { get => Get<int>(); set => Set(value); }

    /// <summary>Inbound parameter whose value is taken as the called number (DID).</summary>
    public GatewayParameter SIPFieldWithDID { get => GetRef<GatewayParameter>(); set => SetRef(value); }
}
