/*
 * Cleans an HtmlAgilityPack document in place with three independent passes: one removes nodes
 * whose names are not listed, one removes event-handler attributes, empty attributes and
 * javascript: values, and one wraps each dot in body text in its own span. The caller picks which
 * passes to run.
 */
using System.Security;

using HtmlAgilityPack;

namespace _BRIVOLIA.Mail
{
    using System.Linq;

    public static class SanitizeHtml
    {
        /// <summary>
        /// Names match ignoring case. The entries starting with '#' are the names HtmlAgilityPack
        /// gives document, text and comment nodes, so those nodes survive.
        /// </summary>
        private static readonly HashSet<string> WhitelistedTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "#comment",
            "#text",
            "html",
            "head",
            "title",
            "style",
            "body",
            "table",
            "tr",
            "td",
            "center",
            "a",
            "img",
            "p",
            "span",
            "br",
            "hr",
            "div",
            "ol",
            "li",
            "strong",
            "ul",
            "tbody",
            "thead",
            "tfoot",
            "b",
            "#document"
        };

        /// <summary>
        /// ToList snapshots the descendants, so removing nodes does not change the sequence being
        /// walked.
        /// </summary>
        public static void SanitizeDisallowedTags(this HtmlDocument doc) =>
            doc.DocumentNode
                .Descendants()
                .Where(n => !WhitelistedTags.Contains(n.Name))
                .ToList()
                .ForEach(n => n.Remove());

        public static void Sanitize(this HtmlDocument doc) =>
            doc.DocumentNode.Descendants().ToList()
                .ForEach(n => n.Attributes.Where(a =>
                        a.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                          || string.IsNullOrEmpty(a.Value)
                          || a.Value.Contains("javascript:", StringComparison.OrdinalIgnoreCase))
                    .ToList().ForEach(a => a.Remove()));

        public static void SanitizeDotsInTextNodes(this HtmlDocument doc)
        {
            // SelectNodes returns null when nothing matches, which the empty fallback turns into
            // no iterations.
            foreach (var node in doc.DocumentNode.SelectNodes("//body//text()[not(ancestor::style)]")?.Where(x => x.InnerHtml.Contains('.')) ?? [])
            {
                // For example, text a.b becomes a<span>.</span>b.
                node.InnerHtml = node.InnerHtml.Replace(".", "<span>.</span>");
            }
        }
    }
}
