/*
 * Release starts at 1, so Beta through Hotfix are 2 to 5, and zero has no name.
 */
namespace ProductUpdater.Utilities
{
    public enum UpdateType
    {
        Release = 1,
        Beta,
        MajorRelease,
        Alpha,
        Hotfix,
    }
}
