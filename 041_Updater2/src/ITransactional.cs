/*
 * Update task whose effects are committed or rolled back after all tasks run.
 */
namespace Updater2;

public interface ITransactional
{
    bool IsSuccess { get; }

    void Commit();
    void Rollback();
}
