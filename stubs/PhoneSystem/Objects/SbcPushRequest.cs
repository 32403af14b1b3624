// Stand-in for the configuration object model: one push of data to an SBC (PushSBC), as the
// tunnel would deliver it.
namespace SOLLAVEX.Configuration;

public class SbcPushRequest : OMObject
{
    public override string EntityName => "SBCPUSH";

    public DateTime Time { get => Get<DateTime>(); set => Set(value); }

    /// <summary>ID of the SBC's S_SBC statistics record.</summary>
    public int SbcId { get => Get<int>(); set => Set(value); }

    public string Data { get => Get<string>(); set => Set(value); }

    public bool Update { get => Get<bool>(); set => Set(value); }
}
