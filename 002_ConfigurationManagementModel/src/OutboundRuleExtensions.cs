/*
 * Converts between comma-separated outbound rule number lists and their compact range form.
 * RangeToComaSeparated expands entries such as "100-102" into single values and checks every
 * entry. It refuses input that would give too many values or a list of 255 characters or more.
 * ConvertToRanges does the reverse and collapses runs of consecutive plain numbers back into
 * ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConfigurationManagementModel;

public static partial class OutboundRuleExtensions
{
    private static readonly char[] separator = [','];
    private static readonly char[] separatorMinus = ['-'];
    // Limit for the number of DIDs expanded from ranges.
    internal const ulong MaxDidsInRange = 10_000UL;

    // Pattern for valid entries (letters, digits, underscore, plus, asterisk and octothorpe)

    [GeneratedRegex("^[a-zA-Z_0-9+*#]+$")]
    private static partial Regex KeypadRegex();

    /// <summary>
    /// Returns false for any entry it cannot accept and leaves result untouched unless the length
    /// cap is hit; duplicates collapse because values are gathered in a set.
    /// </summary>
    public static bool RangeToComaSeparated(this string val, ref string result, bool onlyNumbers = false)
    {
        if (string.IsNullOrWhiteSpace(val))
        {
            result = "";

            return true;
        }

        var newVals = new HashSet<string>();

        foreach (var entry in val.Split(separator, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimEntry = entry.Trim();

            if (trimEntry.Contains('-'))
            {
                var rangeArray = trimEntry.Split(separatorMinus, StringSplitOptions.RemoveEmptyEntries);

                // A range needs two non-empty parts around the dash, so "5-" or "-5" splits into
                // one part and fails; any part after the second is ignored.
                if (rangeArray.Length >= 2)
                {
                    var addZeroes = false;
                    var lenghtOfFirst = rangeArray[0].Length;

                    // A leading zero on the start keeps its width for every value, so "0010-0012"
                    // gives 0010, 0011 and 0012.
                    if (rangeArray[0][0] == '0')
                        addZeroes = true;

                    // The size check also counts values already gathered, so the total across all
                    // entries must stay below MaxDidsInRange, and one range past it rejects the
                    // whole input.
                    if (ulong.TryParse(rangeArray[0], out var first) && ulong.TryParse(rangeArray[1], out var last))
                    {
                        // Trying to prevent too big ranges like 1000000000-2000000000

                        if (last - first < MaxDidsInRange && (ulong)(last - first + 1 + (ulong)newVals.Count) < MaxDidsInRange)
                            for (var i = first; i <= last && i >= first; i++)
                            {
                                if (addZeroes)
                                    newVals.Add(i.ToString().PadLeft(lenghtOfFirst, '0'));
                                else
                                    newVals.Add(i.ToString());
                            }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
            {
                // With onlyNumbers set, only digit strings without leading zeros pass and keypad
                // entries such as "*1" fail; otherwise letters, digits, _, +, * and # are allowed.
                if (ulong.TryParse(trimEntry, out var number))
                {
                    // Cannot start with 0
                    // Need to check that entry is not "00001" since it's parsed as "1"
                    if (onlyNumbers && trimEntry != number.ToString())
                        return false;

                    newVals.Add(trimEntry);
                }
                else if (!onlyNumbers && ValidateKeypadCharacters(trimEntry))
                    newVals.Add(trimEntry);
                else
                    return false;
            }
        }

        result = newVals.Count == 0 ? "" : newVals.Aggregate((x, y) => x + "," + y);

        // A joined list of 255 characters or more is cut to its first 255 and reported as failure.
        if (result.Length >= 255)
        {
            result = result[..255];
            return false;
        }

        return true;
    }

    /// <summary>
    /// Plain numbers must match their own decimal form, so "007" stays as written among the
    /// non-numeric entries, which come first in the output in input order.
    /// </summary>
    public static string ConvertToRanges(this string val)
    {
        if (string.IsNullOrWhiteSpace(val))
            return "";

        try
        {
            var entries = val.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            var numbers = new HashSet<ulong>();
            var nonNumbers = "";

            foreach (var entry in entries)
            {
                var trimmed = entry.Trim();

                if (ulong.TryParse(trimmed, out var number) && number.ToString() == trimmed)
                    numbers.Add(number);
                else
                    nonNumbers = nonNumbers + "," + trimmed;
            }

            if (numbers.Count != 0)
            {
                // first tracks the previous number and prev the start of the current run; for
                // 1,2,3,5 the run 1-3 closes when 5 breaks it, and 5 is emitted at the end, giving
                // "1-3,5".
                var orderedNumbers = numbers.OrderBy(x => x).ToArray();
                ulong? first = orderedNumbers.First();
                ulong? prev = null;

                foreach (var current in orderedNumbers)
                {
                    if (current == first) continue;

                    if (current - first == 1)
                    {
                        if (!prev.HasValue)
                            prev = first;
                    }
                    else if (prev != null)
                    {
                        nonNumbers = nonNumbers + "," + prev + "-" + first;
                        prev = null;
                    }
                    else
                        nonNumbers = nonNumbers + "," + first;

                    first = current;
                }

                if (prev != null)
                    nonNumbers = nonNumbers + "," + prev + "-" + first;
                else
                    nonNumbers = nonNumbers + "," + first;
            }

            return nonNumbers.TrimStart(',');
        }
        catch
        {
            // On any failure the input is returned unchanged.
            return val;
        }
    }

    public static bool ValidateKeypadCharacters(string str) =>
        KeypadRegex().IsMatch(str);
}
