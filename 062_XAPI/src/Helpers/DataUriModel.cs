/*
 * Splits a data URI into its media type parts, encoding and payload with one regular expression.
 * GetDataURI matches the input, then walks the named groups and copies each one into the model,
 * cutting off the separator character that the pattern keeps. Input that does not match yields a
 * model whose properties are all null.
 */
using System.Text.RegularExpressions;

namespace XAPI.Helpers
{
    // https://www.rfc-editor.org/rfc/rfc2397#section-2
    // data:[<media-type>][;base64],<data>
    // data : major / tree . subtype ( + suffix )? ( ; param = val )* ( ; base64 )? , <data-content> 
    // base64 - constant string ";base64"
    // data-content - * URL.pattern
    /* media-type = [type "/" [tree "."] subtype ["+" suffix]* [";" parameter]
        ; Matching of media type and subtype
        ; is ALWAYS case-insensitive.

        type = token
                ; Match case-insensitive

        tree = token
                ; Match case-insensitive

        subtype = token
                ; Match case-insensitive

        suffix = token
                ; Match case-insensitive

        parameter = attribute "=" value
                ; Match case-insensitive for attribute;
                ; case sensitivity for value is dependent
                ; upon the semantics of the attribute names

        attribute = token
                ; Match case-insensitive
    */
    internal partial class DataUriModel
    {
        public string MediaType { get; set; }
        public string Type { get; set; }
        public string[] Tree { get; set; }
        public string Subtype { get; set; }
        public string? Suffix { get; set; }
        public string[]? Params { get; set; }
        public string Encoding { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// IgnoreCase lets type, subtype and base64 match in any case. Multiline makes ^ and $
        /// match at line ends, so the first line that fits is the one parsed. The data group starts
        /// with one or more commas and keeps trailing whitespace.
        /// </summary>
        [GeneratedRegex(@"^\s*data:(?<media_type>(?<type>[a-z\-]+){1}\/(?<tree>([a-z\-]+\.)+)?(?<subtype>[a-z0-9\-]+){1}(?<suffix>\+[a-z]+)?(?<params>(;[a-z\-]+\=[a-z0-9\-\+]+)*)?)?(?<encoding>;base64)?(?<data>,+[a-z0-9_\\\!\$\&\'\,\(\)\*\+\,\;\=\-\.\~\:\@\/\?\%\s]*\s*)?$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
        private static partial Regex _regex();

        public static DataUriModel GetDataURI(string data)
        {
            var model = new DataUriModel();

            var match = _regex().Match(data);
            if (!match.Success)
                return model;

            // GetGroupNames also returns the whole-match group and the numbered groups created by
            // unnamed parentheses, and the switch skips those. A group that took no part in the
            // match has an empty Value.
            foreach (var groupName in _regex().GetGroupNames())
            {
                if (match.Groups[groupName] is var matchGroup)
                {
                    switch (groupName)
                    {
                        case "media_type":
                            // Media type, type and subtype keep an empty string when their group
                            // took no part in the match, unlike the trimmed groups below, which
                            // become null.
                            model.MediaType = matchGroup.Value;
                            break;
                        case "type":
                            model.Type = matchGroup.Value;
                            break;
                        case "tree":
                            // For "data:application/vnd.ms.excel;base64,AAAA" the tree group is
                            // "vnd.ms.", the last dot is cut off, and the split gives ["vnd",
                            // "ms"], leaving "excel" as the subtype.
                            model.Tree = string.IsNullOrWhiteSpace(matchGroup.Value) || matchGroup.Value.Length <= 1 ? null : matchGroup.Value[0..^1].Split(".");
                            break;
                        case "subtype":
                            model.Subtype = matchGroup.Value;
                            break;
                        case "suffix":
                            model.Suffix = string.IsNullOrWhiteSpace(matchGroup.Value) || matchGroup.Value.Length <= 1 ? null : matchGroup.Value[1..];
                            break;
                        case "params":
                            // The leading semicolon is dropped before splitting, so ";a=b;c=d"
                            // becomes ["a=b", "c=d"]. A value of one character or less, such as an
                            // empty group, becomes null.
                            model.Params = string.IsNullOrWhiteSpace(matchGroup.Value) || matchGroup.Value.Length <= 1 ? null : matchGroup.Value[1..].Split(";");
                            break;
                        case "encoding":
                            model.Encoding = string.IsNullOrWhiteSpace(matchGroup.Value) || matchGroup.Value.Length <= 1 ? null : matchGroup.Value[1..];
                            break;
                        case "data":
                            // Only the first comma is cut off, so ",,AAAA" leaves ",AAAA", and a
                            // lone comma gives null.
                            model.Data = string.IsNullOrWhiteSpace(matchGroup.Value) || matchGroup.Value.Length <= 1 ? null : matchGroup.Value[1..];
                            break;
                    }
                }
            }

            return model;
        }
    }
}
