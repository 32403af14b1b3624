// Stand-in for the configuration object model: the media statistics of one media endpoint of a
// call leg as the phone system's core reports them (entity "MEDIASTATS"): the endpoint's name and
// named text values (RTP/RTCP counters, codecs, addresses), inserted, updated and deleted by the
// core while the endpoint lives.
namespace SOLLAVEX.Configuration;

public class MediaStatsData : OMObject, IOMRemovable
{
    public override string EntityName => "MEDIASTATS";

    /// <summary>The media endpoint's id (the leg's "msep_id" attached data).</summary>
    public string Name { get => Get<string>(); set => Set(value); }

    /// <summary>All values by name.</summary>
    public IEnumerable<KeyValuePair<string, string>> FullContent =>
        (Data["Values"] as System.Text.Json.Nodes.JsonObject ?? new()).Select(v => KeyValuePair.Create(v.Key, (string)v.Value)).ToArray();

    /// <summary>A value; null when not set.</summary>
    public string this[string name]
    {
        get => (string)Data["Values"]?[name];
        set => (Data["Values"] ??= new System.Text.Json.Nodes.JsonObject())[name] = value;
    }
}
