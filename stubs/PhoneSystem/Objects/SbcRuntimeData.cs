// Stand-in for the configuration object model: the live data an SBC reports while it is
// connected through the phone system's tunnel (client name, version, addresses, counters...), one
// record per connected SBC. The phone system's core writes it when the SBC connects, updates it
// while it runs and deletes it at the disconnect; here it is saved and deleted like any record.
// Its ID is the one of the SBC's S_SBC statistics record (the core keeps the two tables on one
// id), not the record's own place in the store.
namespace SOLLAVEX.Configuration;

public class SbcRuntimeData : OMObject, IOMSnapshot
{
    public SbcRuntimeData() { }

    /// <summary>Runtime data of the SBC whose S_SBC record has this id.</summary>
    public SbcRuntimeData(int sbcId) => Set(sbcId, "SbcId");

    public new int ID => Get<int>("SbcId");

    int IOMSnapshot.ID => ID;

    /// <summary>A reported value; empty when the SBC did not report it.</summary>
    public string this[string name]
    {
        get => (string)Data["Values"]?[name] ?? string.Empty;
        set => (Data["Values"] ??= new System.Text.Json.Nodes.JsonObject())[name] = value;
    }
}
