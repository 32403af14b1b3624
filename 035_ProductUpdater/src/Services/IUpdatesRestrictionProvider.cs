/*
 * Contract for a synchronous check of whether updates are currently allowed.
 */
namespace ProductUpdater.Services
{
  public interface IUpdatesRestrictionProvider
  {
    bool IsUpdatesAllowed();
  }
}
