/*
 * Copies a string into a StringBuilder in chunks of at most chunkSize characters; an empty string
 * gives an empty builder.
 */
using System;
using System.Text;
namespace SOLLAVEX.Configuration.Templates;

internal static class StringUtil
{
    public static StringBuilder Split(string str, int chunkSize = 40000)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < str.Length; i += chunkSize)
            sb.Append(str.AsSpan(i, Math.Min(chunkSize, str.Length - i)));
        return sb;
    }
}
