/*
 * Holds the two API status strings as shared constants.
 */
namespace WMClasses
{
    public static class ApiStatus
    {
        public const string Success = "success";
        public const string Error = "error";
    }
}
