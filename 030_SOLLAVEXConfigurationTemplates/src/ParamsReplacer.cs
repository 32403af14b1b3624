/*
 * Rewrites a StringBuilder in place, replacing each parameter, a name wrapped in double percent
 * signs, with its value from a lookup. Replace takes a snapshot of the content, clears the
 * builder, then walks the snapshot, using GetDelimiter to find each opening and closing %% pair.
 * Text between parameters is copied unchanged, and unknown parameters are written back as they
 * were.
 */
using System.Text;

namespace SOLLAVEX.Configuration.Templates;

public static class ParamsReplacer
{
	/// <summary>
	/// Returns template with overriden param values.
	/// Params are patterns like e.g. QueueID that are then replaced by the <paramref name="args"/> item that has the matching key. In our example a <see cref="ValueTuple{String, String}"/>("QueueID", "3") would replace all occurences of QueueID with 3.
	/// </summary>
	/// <param name="template">StringBuilder template that should have its content replaced with the resulting string from <paramref name="args"/>.</param>
	/// <param name="args">The parameters (names and new value) to replace in the <paramref name="template"/>.</param>
	/// <returns>StringBuilder i.e. same as the <paramref name="template"/> object but with replace strings.</returns>
	public static StringBuilder Replace(this StringBuilder template, params (string key, string value)[] args) => template.Replace(args.ToDictionary(x => x.key, x => x.value));

	/// <summary>
	/// Returns template with overriden param values.
	/// Params are patterns like e.g. QueueID that are then replaced by a <see cref="KeyValuePair{String, String}"/> inside <paramref name="args"/> if there is a matching (by key) one. In our example a Dictionary's entry with key "QueueID" and value "3" would replace all occurences of QueueID with 3.
	/// </summary>
	/// <param name="template">StringBuilder template that should have its content replaced with the resulting string from <paramref name="args"/>.</param>
	/// <param name="args">The parameters (names and new value) to replace in the <paramref name="template"/>.</param>
	/// <param name="bufferSize">Optional StringBuilder initial size. Default is 0</param>
	/// <returns>StringBuilder i.e. same as the <paramref name="template"/> object but with replace strings.</returns>
	/// <exception cref="TemplateException">Either a missing delimiter or a malformed template (typically '%' used)</exception>
	public static StringBuilder Replace(this StringBuilder template, Dictionary<string, string> args, int bufferSize = 0)
	{
		// Keys are matched against the whole marked span, so each key must include the markers:
		// for "a%%X%%b" with "%%X%%" mapped to "1", the opening marker is at 1, the closing at 4,
		// pos becomes 6 and the output is "a1b".
		var data = template.ToString();
		// Clearing reuses the caller's instance, so the returned builder is the same object;
		// values are written only to the builder, not the snapshot, so they are never rescanned.
		template.Clear();
		if (bufferSize > 0) template.EnsureCapacity(bufferSize);

		var pos = 0;
		while (pos < data.Length)
		{
			var openParam = GetDelimiter(data, pos);
			if (openParam == -1)
			{
				return template.Append(data.AsSpan(pos));
			}
			template.Append(data.AsSpan(pos, openParam - pos));
			var closeParam = GetDelimiter(data, openParam + 2);
			if (closeParam == -1)
			{
				// An opening %% without a closing pair throws, quoting at most 50 characters from
				// the opening marker.
				throw new TemplateException($"Malformed parameter at position {openParam}:\n{data.Substring(openParam, Math.Min(50, data.Length - openParam))}");
			}
			pos = closeParam + 2;
			var s = data[openParam..pos];
			if (args.TryGetValue(s, out var value))
			{
				// replace
				template.Append(value);
			}
			else
			{
				// not found - output as is
				template.Append(s);
			}
		}
		return template;
	}

	private static int GetDelimiter(string text, int pos)
	{
		while (pos < text.Length)
		{
			var p = text.IndexOf('%', pos);
			// A single % is skipped, and a % in the last position cannot start a pair, so the
			// search ends there.
			if (p == -1 || p == text.Length - 1) return -1;
			if (text[p + 1] == '%')
			{
				return p;
			}
			else
			{
				pos = p + 1;
			}
		}
		return -1;
	}
}
