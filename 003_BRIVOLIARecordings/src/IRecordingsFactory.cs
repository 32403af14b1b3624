/*
 * Lets callers obtain an IRecordings without naming its implementation.
 */
namespace _BRIVOLIA.Recordings;

public interface IRecordingsFactory
{
    IRecordings CreateRecordings();
}
