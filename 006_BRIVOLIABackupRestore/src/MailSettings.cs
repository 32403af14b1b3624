/*
 * Mail server settings, all kept as nullable strings, port and TLS flag included; nothing here
 * parses or checks them.
 */
namespace _BRIVOLIA.BackupRestore;

public class MailSettings
{
    public string? MailServerHost { get; set; }
    public string? MailServerPort { get; set; }
    public string? MailServerUseTLS { get; set; }
    public string? MailServerUser { get; set; }
    public string? MailServerPassword { get; set; }
    public string? MailFromAddress { get; set; }
    public string? MailServerType { get; set; }
}
