// Stand-in for the configuration object model: a fax extension.
namespace SOLLAVEX.Configuration;

public class FaxExtension : DN
{
    public string AuthID { get => Get<string>(); set => Set(value); }

    /// <summary>Address received faxes are mailed to.</summary>
    public string FaxEmailAddress { get => Get<string>(); set => Set(value); }

    public string AuthPassword { get => Get<string>(); set => Set(value); }

    public string OutboundCallerId { get => Get<string>(); set => Set(value); }
}
