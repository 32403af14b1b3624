/*
 * Combines reading and writing for Statistics objects with two ways to create one by id; the Try
 * variant also takes a ModelStack.
 */
using SOLLAVEX.Configuration;
using XAPI.Validators;

namespace XAPI.Wizards
{
    public interface IStatisticsEditorService<TXAPIType> : IReaderService<Statistics, TXAPIType>, IWriterService<Statistics, TXAPIType>
    {
        Statistics CreateStatistics( string id );
        Statistics TryCreateNewStatistic( string id, ModelStack stack );
    }
}
