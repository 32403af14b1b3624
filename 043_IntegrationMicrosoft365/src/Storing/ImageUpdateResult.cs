/*
 * Carries the result of a photo download; the defaults describe a failure with empty names.
 */
namespace Integration.Microsoft365.Storing;

public class ImageUpdateResult
{
    public ImageUpdateResult()
    {
        IsSuccessful = false;
        Reason = ImageUpdateReason.NoReason;
        ExceptionMsg = "Empty";
        MediaTag = string.Empty;
        // The sync reads NewName only when IsSuccessful is true.
        NewName = string.Empty;
    }

    public bool IsSuccessful { get; set; }
    public ImageUpdateReason Reason { get; set; }
    public string ExceptionMsg { get; set; }
    public string MediaTag { get; set; }
    public string NewName { get; set; }
}
