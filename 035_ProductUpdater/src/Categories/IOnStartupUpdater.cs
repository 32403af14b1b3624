/*
 * Contract of the sources whose out-of-date items are installed when the service starts
 * (ServiceStartupAction).
 */
namespace ProductUpdater.Categories;

public interface IOnStartupUpdater : IUpdateSource
{
}
