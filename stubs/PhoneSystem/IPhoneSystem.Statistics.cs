// Stand-in for the configuration object model: IPhoneSystem members of area Statistics (see PhoneSystem.Statistics.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    Statistics CreateStatistics(string table, string key = null);

    Statistics[] InitializeStatistics(string table);

    Statistics[] InitializeStatistics();

    Statistics[] GetAllStatisticsRecords(string table);

    /// <summary>All statistics records (of every table).</summary>
    IArrayDisposer<Statistics> GetAllCustomStatistics();
}
