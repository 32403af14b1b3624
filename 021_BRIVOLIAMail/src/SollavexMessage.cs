/*
 * Carries one outgoing mail. Recipient fields are raw address strings that the converter splits,
 * and null recipient fields are skipped.
 */
namespace _BRIVOLIA.Mail;

public class SollavexMessage
{
    public string? Subject { get; init; }
    public bool IsBodyHtml { get; set; }
    public string? Body { get; init; }
    public string? Recipient { get; init; }
    public string? CcRecipients { get; init; }
    public string? BccRecipients { get; init; }
    public string? ReplyTo { get; init; }
    public string? DisplayName { get; init; }
    public string? GroupNumber { get; set; }

    public Attachment[] Attachments { get; set; } = Array.Empty<Attachment>();
}
