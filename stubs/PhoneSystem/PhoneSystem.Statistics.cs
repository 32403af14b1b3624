// Stand-in for the configuration object model: statistics records (named tables of text values).
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    /// <summary>The record of the table with this key, or a new (unsaved) one.</summary>
    public Statistics CreateStatistics(string table, string key = null)
    {
        var existing = key == null ? null : InitializeStatistics(table).FirstOrDefault(s => s.Key == key);
        if (existing != null) return existing;
        var statistics = New<Statistics>();
        statistics.Init(table, key);
        return statistics;
    }

    /// <summary>All records of the table.</summary>
    public Statistics[] InitializeStatistics(string table) =>
        Store.Query<Statistics>(this, s => (string)s["Table"] == table);

    /// <summary>All statistics records.</summary>
    public Statistics[] InitializeStatistics() => GetAll<Statistics>();

    public Statistics[] GetAllStatisticsRecords(string table) => InitializeStatistics(table);

    public IArrayDisposer<Statistics> GetAllCustomStatistics() => GetAll<Statistics>().GetDisposer();
}
