// Stand-in for the configuration object model: a phone of an extension (embedded in it): its MAC,
// the template and model it is provisioned with and its provisioning settings (XML text).
namespace SOLLAVEX.Configuration;

public class PhoneDevice : OMObject
{
    public string MAC { get => Get<string>(); set => Set(value); }

    /// <summary>Template file the phone is provisioned from.</summary>
    public string TemplateFilename { get => Get<string>(); set => Set(value); }

    /// <summary>"1" for a custom template, "0" for a stock one; empty when unset (the template decides).</summary>
    public string ProvisioningFilename { get => Get<string>() ?? ""; set => Set(value); }

    /// <summary>The phone's model.</summary>
    public string ProvisioningFilename2 { get => Get<string>(); set => Set(value); }

    /// <summary>Local address of the phone system the phone is provisioned through.</summary>
    public string Interface { get => Get<string>(); set => Set(value); }

    public string Settings { get => Get<string>(); set => Set(value); }
}
