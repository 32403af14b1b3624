/*
 * Filter kinds with explicit values 0 to 4, where Fxs is the default value 0.
 */
namespace ProductUpdater.Utilities
{
    public enum FilterType
    {
        Fxs = 0,
        Phones = 1,
        Providers = 2,
        Firmwares = 3,
        Hotfixes = 4
    }
}
