/*
 * Requested new settings for one entry. Edit compares each with the current value, rejects a blank
 * Name or Password, and does not compare Id.
 */
namespace _BRIVOLIA.SBC
{
    public interface ISbcUpdateModel
    {
        string Id { get; set; }
        string Name { get; set; }
        string Password { get; set; }
        string Group { get; set; }
        int AudioPort { get; set; }
        int LogFileSize { get; set; }
        SbcConfig.Security Security { get; set; }
        SbcConfig.LogLevel Log { get; set; }
        bool PassiveServerIsEnabled { get; set; }
        string PassiveServer { get; set; }
        string Description { get; set; }
    }
}
