/*
 * Imports caller blocklist entries from a CSV stream that needs CallerID and Description columns.
 * Rows are checked against the stored list and against earlier rows in the same file. The accepted
 * entries are saved together with the existing ones in a single set call. Row problems are
 * collected as line errors, and any other failure is put in the result instead of being thrown.
 */
using System.Globalization;
using _BRIVOLIA.Configuration.Services.Extensions;
using ConfigurationManagementModel;
using CsvHelper;
using CsvHelper.Configuration;
using GenericUtilsNet;

namespace XAPI.Services.ImportExport;

public static class BlackListImportExport
{
    private static readonly string[] importColumns = new[]
    {
        "CallerID",
        "Description",
    };

    public static async Task<ImportResult> ImportAsync(IPhoneBlackList phoneBlackList, Stream csvStream)
    {
        var importResult = new ImportResult();
        int lineNumber = 1;

        using (var reader = new StreamReader(csvStream))
        using (var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            BadDataFound = null
        }))
            try
            {
                await csv.ReadHeaderAndValidate(importColumns);

                List<PhoneBlackListEntry> entriesToAdd = new();
                var existingEntries = phoneBlackList.GetPhoneBlackListEntries();
                // The set begins with the stored caller IDs and grows with each accepted row, so a
                // repeat in the file is also rejected.
                var callerIdSet = existingEntries.Select(entry => entry.CallerID).ToHashSet();

                while (await csv.ReadAsync())
                {
                    lineNumber++;
                    var entry = new PhoneBlackListEntry();

                    csv.TryGetField("CallerID", out string callerId);
                    // Trimmed, limited to printable characters and cut to 50 characters; a null
                    // field becomes empty and is then rejected as required.
                    callerId = ExportTools.SanitizeNumber(callerId)?.MaxLen(50) ?? string.Empty;
                    csv.TryGetField("Description", out string description);
                    description = ExportTools.SanitizeNumber(description)?.MaxLen(255) ?? string.Empty;

                    if (string.IsNullOrEmpty(callerId))
                    {
                        importResult.ErrorLines.Add(new ImportError(lineNumber, "CallerID", "WARNINGS.XAPI.REQUIRED"));
                        continue;
                    }

                    if (callerIdSet.Contains(callerId))
                    {
                        importResult.ErrorLines.Add(new ImportError(lineNumber, "CallerID", "WARNINGS.XAPI.DUPLICATE"));
                        continue;
                    }

                    entry.CallerID = callerId;
                    entry.Description = description;
                    callerIdSet.Add(entry.CallerID);
                    entriesToAdd.Add(entry);
                }

                // The limit counts stored plus new entries; going over it throws, the generic
                // catch records the message, and nothing is saved.
                if (existingEntries.Length + entriesToAdd.Count > 9999)
                    throw new Exception("WARNINGS.BLACKLIST_NUMBER_LIMIT_EXCEEDED");

                phoneBlackList.SetPhoneBlackListEntries(
                    entriesToAdd
                        .Union(existingEntries)
                        .ToArray());
                // Set only after a successful save, so any failure leaves the count at its
                // default.
                importResult.importCount = entriesToAdd.Count;
            }
            catch (BadDataException ex)
            {
                // A corrupted row stops the whole import; the raw record is kept in the error to
                // show what failed.
                importResult.ErrorLines.Add(new ImportError(lineNumber, "WARNINGS.CSV_LINE_CORRUPTED", ex.RawRecord));
            }
            catch (Exception e)
            {
                importResult.Exception = e.Message.ToString();
            }

        return importResult;
    }
}
