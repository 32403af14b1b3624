/*
 * The validation message keys of the web client that the controllers put into the model state;
 * each constant's value is its own path (VALIDATION.REQUIRED, VALIDATION.ERRORS.DUPLICATE_TITLE).
 */
namespace XAPI;

public static class VALIDATION
{
    public const string REQUIRED = "VALIDATION.REQUIRED";
    public const string INVALID = "VALIDATION.INVALID";

    public static class ERRORS
    {
        public const string DUPLICATE_TITLE = "VALIDATION.ERRORS.DUPLICATE_TITLE";
    }
}
