/*
 * Builds the e-mail that sends a user a link to a call recording. The constructor sets built-in
 * sender, subject and body patterns. Parse converts the start time to the time zone of the user's
 * primary group and lets a stored CALLREC template override the patterns. It then strips
 * conditional blocks whose data is missing and fills the %%NAME%% placeholders. Parse must run
 * before Date and the final patterns are set.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Group = SOLLAVEX.Configuration.Group;
using _BRIVOLIA.CallHistory;
using _BRIVOLIA.Mail;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace _torreLin.Recordings;

internal class EmailTemplate
{
    private Extension User;
    private _BRIVOLIA.Recordings.RecordingData Rec;
    private string TheParty;
    private string TheParyName;
    private string Link;
    private string FromPattern;
    private string SubjectPattern;
    private string BodyPattern;
    private readonly string Language;
    private readonly Group UserGroup;
    private DateTime Date;
    /// <summary>
    /// True only while the body is being filled, so Encode HTML-escapes values there but not in the
    /// sender name or subject.
    /// </summary>
    private bool HtmlBody;

    public EmailTemplate(Extension User, _BRIVOLIA.Recordings.RecordingData rec, string Party, string PartyName, string Link)
    {
        this.User = User;
        this.Rec = rec;
        TheParty = Party;
        TheParyName = PartyName;
        this.Link = Link;
        FromPattern = "%%PARTY%%";
        SubjectPattern = "Your call recording with %%PARTY%%";
        BodyPattern = "Here is the recording of your recent call:\n\nParticipant: %%PARTYNAME%%\nCall Date: %%DATE%%\nCall Time: %%TIME%%\nDuration: %%DURATION%%\nListen to the recording here: %%FILELINK%%\n%%IF_SUMMARY%%\nSummary:\n%%SUMMARY%%\n%%END_IF%%%%IF_SENTIMENT%%\nSentiment: %%SENTIMENT%%\n%%END_IF%%%%IF_TRANSCRIPT%%\nTranscript:\n%%TRANSCRIPT%%\n%%END_IF%%";
        Language = User.GetPropertyValue("LANGUAGE_OVERRIDE");

        UserGroup = User.GetPrimaryGroup();
    }

    public SollavexMessage Parse()
    {
        Date = TimeZoneInfo.ConvertTimeFromUtc(Rec.StartTime.DateTime, UserGroup.GetTimeZoneInfo() ?? TimeZoneInfo.Local);
        LoadParamTemplate();
        AdjustBody();
        // The body is treated as HTML only when it contains the literal <html> tag.
        var isHtml = BodyPattern.Contains("<html>");
        HtmlBody = isHtml;
        var body = Replace(BodyPattern);
        HtmlBody = false;
        return new SollavexMessage
        {
            Recipient = User.EmailAddress,
            DisplayName = Replace(FromPattern),
            Subject = Replace(SubjectPattern),
            Body = body,
            IsBodyHtml = isHtml,
            GroupNumber = UserGroup?.Number
        };
    }

    private void LoadParamTemplate()
    {
        var tpl = MailTemplateFuncs.GetMailTemplate(User, "CALLREC");
        if (string.IsNullOrEmpty(tpl)) return;
        var variable = SafeXDocument.Parse(tpl);
        var node = variable.Root?.Element("from_display_name");
        // Each element overrides its default only when it is present. Sender and subject are
        // trimmed; the body is kept as written.
        if (node != null) FromPattern = node.Value?.Trim() ?? "";
        node = variable.Root?.Element("subject");
        if (node != null) SubjectPattern = node.Value?.Trim() ?? "";
        node = variable.Root?.Element("body");
        if (node != null) BodyPattern = node.Value;
    }

    private string Replace(string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return pattern;
        var res = new StringBuilder();
        // Splitting on %% leaves placeholder names as separate pieces. Known names become values,
        // and other pieces are copied without their delimiters. Example: "Call with %%PARTY%%."
        // splits into "Call with ", "PARTY" and ".", which produces the party between the two
        // texts.
        foreach (var match in pattern.Split("%%"))
        {
            switch (match)
            {
                // Markers that reach this point belong to blocks that AdjustBody kept, so they are
                // simply dropped.
                case "IF_SUMMARY":
                case "END_IF":
                case "IF_TRANSCRIPT":
                case "IF_SENTIMENT":
                    continue;
                case "PARTY":
                    res.Append(Encode(TheParty));
                    continue;
                case "PARTYNAME":
                    res.Append(Encode(TheParyName));
                    continue;
                case "DATE":
                    res.Append(Date.ToString("D", MailTemplateFuncs.GetMyCulture(Language)));
                    continue;
                case "TIME":
                    res.Append(Date.ToString("T", MailTemplateFuncs.GetMyCulture(Language)));
                    continue;
                case "DATETIME":
                    res.Append(Date.ToString("F", MailTemplateFuncs.GetMyCulture(Language)));
                    continue;
                case "DURATION":
                    // Example: a start of 10:00:00 and an end of 10:03:07 give 00:03:07.
                    res.Append((Rec.EndTime - Rec.StartTime).ToString(@"hh\:mm\:ss"));
                    continue;
                case "FILELINK":
                    res.Append(Encode(Link));
                    continue;
                case "TRANSCRIPT":
                    res.Append(Encode(Rec.Transcription));
                    continue;
                case "SUMMARY":
                    // Surrounding double quotes are removed from the summary before encoding.
                    res.Append(Encode(Rec.Summary?.Trim('"')));
                    continue;
                case "SENTIMENT":
                    res.Append(Encode(Rec.Sentiment?.ToString()));
                    continue;
            }

            res.Append(match);
        }

        return res.ToString();
    }

    private string? Encode(string? value)
    {
        return HtmlBody ? WebUtility.HtmlEncode(value) : value;
    }

    private void AdjustBody()
    {
        var res = BodyPattern;
        // Each check removes the first matching block, from its IF marker through the first
        // %%END_IF%% after it; end + 10 skips the 10 characters of that end marker. A block with
        // no END_IF is left in place, and Replace drops its markers later.
        if (string.IsNullOrEmpty(Rec.Transcription))
        {
            var start = res.IndexOf("%%IF_TRANSCRIPT%%", StringComparison.Ordinal);
            if (start != -1)
            {
                var end = res.IndexOf("%%END_IF%%", start, StringComparison.Ordinal);
                if (end != -1)
                    res = res[..start] + res[(end + 10)..];
            }
        }

        if (string.IsNullOrEmpty(Rec.Summary))
        {
            var start = res.IndexOf("%%IF_SUMMARY%%", StringComparison.Ordinal);
            if (start != -1)
            {
                var end = res.IndexOf("%%END_IF%%", start, StringComparison.Ordinal);
                if (end != -1)
                    res = res[..start] + res[(end + 10)..];
            }
        }

        // if there is no sentiment
        if (Rec.Sentiment == null)
        {
            var start = res.IndexOf("%%IF_SENTIMENT%%", StringComparison.Ordinal);
            if (start != -1)
            {
                var end = res.IndexOf("%%END_IF%%", start, StringComparison.Ordinal);
                if (end != -1)
                    res = res[..start] + res[(end + 10)..];
            }
        }

        BodyPattern = res;
    }
}
