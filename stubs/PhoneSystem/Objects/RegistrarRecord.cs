// Stand-in for the configuration object model: a registration of a device (contact) of a DN, as
// the registrar keeps it. Fields the registrar adds (route...) are read by name.
namespace SOLLAVEX.Configuration;

public class RegistrarRecord : OMObject
{
    public override string EntityName => "REGISTRAR";

    public DN DN { get => GetRef<DN>(); set => SetRef(value); }

    public string Contact { get => Get<string>(); set => Set(value); }

    public string UserAgent { get => Get<string>() ?? ""; set => Set(value); }

    public string this[string name] { get => Get<string>(name); set => Set(value, name); }

    public override string ToString() => $"{Contact} ({UserAgent})";

    public string SourceAddress { get => Get<string>(); set => Set(value); }

    /// <summary>When the registration runs out (UTC).</summary>
    public DateTime Expires { get => Get<DateTime>(); set => Set(value); }
}
