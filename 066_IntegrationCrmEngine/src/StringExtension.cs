/*
 * Adds a splice helper that replaces a span of characters with other text.
 */
using System.Text;

namespace Integration.Crm.Engine
{
	static class StringExtension
	{
		/// <summary>
		/// Keeps the text before index, inserts replacement, then keeps everything after index +
		/// length. Example: "abcdef" with index 1, length 2 and "X" gives "aXdef". An index or
		/// length outside the string makes AsSpan throw.
		/// </summary>
		public static string Replace(this string s, int index, int length, string replacement)
		{
			var builder = new StringBuilder();
			builder.Append(s.AsSpan(0, index));
			builder.Append(replacement);
			builder.Append(s.AsSpan(index + length));
			return builder.ToString();
		}
	}

}
