/*
 * Supplies option values to the expression parser and turns bracketed placeholders inside values
 * listed as SQL parameters into named parameters.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

using SolbeTor;

namespace Integration.Crm.Engine
{
	public class OptionsValueProvider : IValueProvider
	{
		IOptionsStorage optionsStorage;
		ImmutableHashSet<string> sqlParameterNames;
		private static readonly Regex ConcatRegex
			= new Regex(@"'%\[([^\]]+)\]%'", RegexOptions.Compiled);

		private static readonly Regex ParameterRegex
			= new Regex(@"'(%?)\[([^\]]+)\](%?)'", RegexOptions.Compiled);

		public OptionsValueProvider(IOptionsStorage _optionsStorage, ImmutableHashSet<string> _sqlParameterNames)
		{
			optionsStorage = _optionsStorage;
			sqlParameterNames = _sqlParameterNames;
		}

		public bool TryGetValue(string path, [NotNullWhen(true)] out object value)
		{
			if (path == "MaxLength")
			{
				value = optionsStorage.PbxOptions.MaxCompareLength;
				return true;
			}

			value = optionsStorage.GetValue(path);

			if (value is string s && sqlParameterNames.Contains(path))
			{
				// Matches are applied from last to first, so the indexes of earlier matches still
				// point at the right text after each splice.
				foreach (Match m in ConcatRegex.Matches(s).Cast<Match>().Reverse())
				{
					s = s.Replace(m.Index, m.Length, "CONCAT('%',@" + m.Groups[1].Value + ",'%')");
				}

				foreach (Match m in ParameterRegex.Matches(s).Cast<Match>().Reverse())
				{
					string param = "@" + m.Groups[2].Value;
					s = s.Replace(m.Index, m.Length, (m.Groups[1].Length + m.Groups[3].Length == 0) ? param
						: "CONCAT(" + (m.Groups[1].Length > 0 ? "'%'," : "") + param + (m.Groups[3].Length > 0 ? ",'%'" : "") + ")");
				}

				value = s;
			}

			return (value != null);
		}
	}
}
