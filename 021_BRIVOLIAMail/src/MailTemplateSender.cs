/*
 * Turns an XML mail template with subject, body and from_display_name elements into a message by
 * replacing %%NAME%% tokens with caller-supplied values. PrepareMessage decides HTML or plain text
 * from the raw body. It substitutes all parts through one shared cache and sanitises HTML bodies.
 * Helpers also remove or transform blocks between marker strings.
 */
#region

using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HtmlAgilityPack;
using _BRIVOLIA.Mail;

#endregion

namespace _BRIVOLIA.Mail;

public static partial class MailTemplateSender
{
    /// <summary>
    /// The whole token, including the percent signs, is passed to getParameter. Each distinct token
    /// is fetched once per cache.
    /// </summary>
    private static string ReplaceParameters(
        string content, Func<string, string?> getParameter, Func<string, bool> needEncode,
        Dictionary<string, string?>? cachedParameters)
    {
        cachedParameters ??= new Dictionary<string, string?>();

        var regex = VariableRegex();
        content = regex.Replace(content, match =>
        {
            var name = match.Value;
            // The cache key is case-sensitive, so %%name%% and %%NAME%% both match the regex but
            // are fetched separately.
            if (!cachedParameters.TryGetValue(name, out var value))
                cachedParameters[name] = value = getParameter(name);

            var encode = needEncode(name);
            // A null value becomes an empty string, so an unknown token disappears from the text.
            return (encode ? WebUtility.HtmlEncode(value) : value) ?? string.Empty;
        });

        return content;
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public static bool IsTemplateBodyHtml(string? body)
    {
        // Checks the raw template text before substitution, so substituted values cannot switch a
        // body to HTML. A null body is treated as plain text.
        return body?.Contains("<html>", StringComparison.OrdinalIgnoreCase) == true;
    }

    public static string EscapeHtmlTemplateBody(string? body)
    {
        var htmlDocument = new HtmlDocument();
        // Parses the substituted body with HtmlAgilityPack, applies three sanitising passes and
        // returns the resulting markup.
        htmlDocument.LoadHtml(body);
        SanitizeHtml.SanitizeDisallowedTags(htmlDocument);
        SanitizeHtml.Sanitize(htmlDocument);
        SanitizeHtml.SanitizeDotsInTextNodes(htmlDocument);

        return htmlDocument.DocumentNode.OuterHtml;
    }

    public static SollavexMessage PrepareMessage(
        XDocument template,
        Func<string, string?> getParameter,
        string mailTo,
        out string body,
        IEnumerable<Attachment>? attachments = null,
        Func<string, bool>? needEncode = null)
    {
        // One cache is shared by body, display name and subject, so a token used in all three is
        // fetched once.
        var cachedParameters = new Dictionary<string, string?>();
        var isBodyHtml = IsTemplateBodyHtml(template.Root?.Element("body")?.Value);

        if (isBodyHtml)
        {
            // HTML bodies encode every value unless the caller supplies a rule.
            needEncode ??= _ => true;
            body = GetBody(template, getParameter, needEncode, cachedParameters);
        }
        else
        {
            // Plain text bodies never encode, and a caller-supplied needEncode is ignored here.
            body = GetBody(template, getParameter, _ => false, cachedParameters);
        }

        // The out body is the substituted text before sanitising, while the message carries the
        // sanitised version.
        var bodyToSend = isBodyHtml
            ? EscapeHtmlTemplateBody(body)
            : body;

        var displayName = GetDisplayName(template, getParameter, cachedParameters);
        var subject = GetSubject(template, getParameter, cachedParameters);

        var msg = new SollavexMessage
        {
            Recipient = mailTo,
            DisplayName = displayName,
            Subject = subject,
            Body = bodyToSend
        };

        // Attachments are copied into an array, and null becomes an empty array.
        msg.Attachments = attachments?.ToArray() ?? [];
        msg.IsBodyHtml = isBodyHtml;

        return msg;
    }

    public static string? GetDisplayName(
        XDocument template, Func<string, string?> getParameter,
        Dictionary<string, string?> cachedParameters)
    {
        return GetValue("from_display_name", template, getParameter, _ => false, cachedParameters);
    }

    public static string? GetSubject(XDocument template, Func<string, string?> getParameter)
    {
        return GetSubject(template, getParameter, null);
    }

    public static string? GetSubject(
        XDocument template, Func<string, string?> getParameter,
        Dictionary<string, string?>? cachedParameters)
    {
        return GetValue("subject", template, getParameter, _ => false, cachedParameters);
    }

    public static string? GetEncodedBody(XDocument template, Func<string, string?> getParameter)
    {
        return GetBody(template, getParameter, _ => true, null);
    }

    public static string? GetBody(XDocument template, Func<string, string?> getParameter)
    {
        return GetBody(template, getParameter, _ => false, null);
    }

    private static string? GetBody(
        XDocument template, Func<string, string?> getParameter, Func<string, bool> needEncode,
        Dictionary<string, string?>? cachedParameters)
    {
        return GetValue("body", template, getParameter, needEncode, cachedParameters);
    }

    private static string? GetValue(string name, XDocument template, Func<string, string?> getParameter,
        Func<string, bool> needEncode, Dictionary<string, string?>? cachedParameters)
    {
        // A missing element gives an empty string, not null.
        var value = template.Root?.Element(name)?.Value;
        return value != null
            ? ReplaceParameters(value, getParameter, needEncode, cachedParameters)
            : string.Empty;
    }

    /// <summary>
    /// Example: "a[S]x[E]b[S]y[E]c" becomes "abc". After each removal the search restarts from the
    /// beginning, and it stops at a start marker with no end marker after it.
    /// </summary>
    public static string RemoveMarkedBlock(string content, string startMarker, string endMarker)
    {
        var startIndex = content.IndexOf(startMarker, StringComparison.Ordinal);

        while (startIndex >= 0)
        {
            var endIndex = content.IndexOf(endMarker, startIndex, StringComparison.Ordinal);
            if (endIndex < 0)
                break;
            content = content.Remove(startIndex, endIndex + endMarker.Length - startIndex);
            startIndex = content.IndexOf(startMarker, StringComparison.Ordinal);
        }

        return content;
    }

    /// <summary>
    /// Only the first block is handled. transform receives the text between the markers, and the
    /// markers themselves are dropped. Example: "Hi [S]x[E]!" with an upper-casing transform gives
    /// "Hi X!".
    /// </summary>
    public static string ReplaceMarkedBlock(
        string content, string startMarker, string endMarker,
        Func<string, string> transform)
    {
        var startIndex = content.IndexOf(startMarker, StringComparison.Ordinal);
        var endIndex = startIndex >= 0
            ? content.IndexOf(endMarker, startIndex, StringComparison.Ordinal)
            : -1;

        if (endIndex == -1 || startIndex == -1)
            return content;

        var sectionContent = content.Substring(
            startIndex + startMarker.Length,
            endIndex - startIndex - startMarker.Length);
        var before = content[..startIndex];
        var after = content[(endIndex + endMarker.Length)..];
        // A null result from transform is treated as an empty string.
        return before + (transform(sectionContent) ?? string.Empty) + after;
    }

    /// <summary>
    /// Tokens are letters, digits and underscores between double percent signs, matched
    /// case-insensitively.
    /// </summary>
    [GeneratedRegex(@"%%[A-Z0-9_]+%%", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex VariableRegex();
}
