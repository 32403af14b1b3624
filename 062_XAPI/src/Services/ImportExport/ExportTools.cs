/*
 * Helpers shared by the CSV import and export code. They validate headers, parse comma-separated
 * id lists and sanitize numbers.
 */
using CsvHelper;
using GenericUtilsNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XAPI;

namespace XAPI.Services.ImportExport
{
    public static class ExportTools
    {
        /// <summary>
        /// Reads the first record as the header and turns read failures into warning keys, so
        /// callers can pass the message on to the user.
        /// </summary>
        public static async Task ReadHeaderAndValidate(this CsvReader csv, IEnumerable<string> requiredColumns)
        {
            try
            {
                await csv.ReadAsync();
            }
            catch
            {
                throw new InvalidOperationException("WARNINGS.CSV_INVALID_FILE_FORMAT");
            }
            try
            {
                csv.ReadHeader();
            }
            catch
            {
                throw new InvalidOperationException("WARNINGS.WRONG_CSV_FILE_REQUIRED_HEADER_NOT_FOUND");
            }
            // Lists every required column missing from the header; for example, a header with only
            // CallerID reports "Description". A null requiredColumns skips the check.
            var columns = requiredColumns?.Where(item => csv.HeaderRecord?.Contains(item) is not true).ToArray();
            if (columns?.Any() == true)
                throw new InvalidOperationException("Wrong CSV file, required columns are not found: " + string.Join(", ", columns));
        }

        public static long[] GetExportedIdsAsLong(string ids)
        {
            if (ids == null)
                return null;

            // Empty pieces are dropped, so "3,,5" gives [3, 5]; a piece that is not a number makes
            // long.Parse throw.
            return ids.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
        }

        public static int[] GetExportedIds(string ids)
        {
            if (ids == null)
                return null;

            // The same as the long version, but int.Parse also throws for values outside the int
            // range.
            return ids.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }

        public static string SanitizeNumber(this string value)
        {
            // Trims the value before filtering, and a null value stays null through the
            // conditional call.
            return GenericValidators.SanitizePrintableCharacters(value?.Trim());
        }
    }
}
