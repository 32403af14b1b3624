using System.Collections.Generic;
using System.Globalization;

namespace ProductUpdater.Services;

/// <summary>
/// Compares versioning strings like '17.0.3.459' or '17.0.5.31.SP0'
/// </summary>
public class VersionStringComparer : IComparer<string>
{
	public int Compare(string? x, string? y)
	{
		return CompareStatic(x, y);
	}

	public static int CompareStatic(string? x, string? y)
	{
		// y is checked first, so a null y gives -1 even when x is also null.
		if (y is null)
			return -1;
		if (x is null)
			return 1;
		if (x == y)
			return 0;

		string[] xSplit = x.Split(".");
		string[] ySplit = y.Split(".");

		int count = Math.Max(xSplit.Length, ySplit.Length);

		for (int i = 0; i < count; i++)
		{
			try
			{
				// If a segment fails to parse before any difference is found, the segments are compared as ordinal strings.
				// For example, 17.0.5.31.SP0 compared with 17.0.5.31.SP1 gives -1, and 1 in the reverse order.
				int xInt = i < xSplit.Length ? int.Parse(xSplit[i], CultureInfo.InvariantCulture) : 0;
				int yInt = i < ySplit.Length ? int.Parse(ySplit[i], CultureInfo.InvariantCulture) : 0;

				if (xInt > yInt) return 1;
				if (yInt > xInt) return -1;
			}
			catch
			{
				// Not a int value, comparing is done only on new format
				int cmp = string.CompareOrdinal(i < xSplit.Length ? xSplit[i] : "0", i < ySplit.Length ? ySplit[i] : "0");
				if (cmp != 0) return cmp > 0 ? 1 : -1;
			}
		}

		return 0;
	}
}
