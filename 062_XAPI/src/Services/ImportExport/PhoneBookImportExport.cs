/*
 * Writes a tenant's phone book as CSV and reads CSV back into new phone book entries, for the
 * shared tenant book or one extension's personal book. Export writes a fixed header and then one
 * escaped line per entry, optionally filtered to the given ids. Both public imports funnel into
 * the private ImportAsync, which takes a factory for new entries and a count of free slots. It
 * checks the header, maps each known column onto an entry field and validates the entry. Failures
 * are collected per file line, and every valid entry is saved in one batch at the end.
 */
using System.Globalization;
using ConfigurationManagementModel;
using CsvHelper;
using CsvHelper.Configuration;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using XAPI.Services.ImportExport;

namespace XAPI.Services.ImportExport;
public static class PhoneBookImportExport
{
    /// <summary>
    /// This order sets the export header and must stay in step with the value array in Export and
    /// the mapping in ImportAsync, for example Email pairs with AddressNumberOrData5 in both.
    /// </summary>
    static readonly string[] importColumns = {
        "FirstName",
        "LastName",
        "Company",
        "Mobile",
        "Mobile2",
        "Home",
        "Title",
        "Business",
        "Business2",
        "Email",
        "Other",
        "BusinessFax",
        "Department",
        "Pager"
    };
    /// <summary>
    /// Only a Mobile header is required, and it is checked before any row is read.
    /// </summary>
    static string[] requiredColumns = { "Mobile" };

    public static async Task Export(IPhoneSystem ps, int[] ids, Stream stream)
    {
        HashSet<int>? uniqueIds = null;
        // With null or empty ids every entry is exported, and duplicate ids collapse in the set.
        if (ids != null && ids.Length > 0) { uniqueIds = ids.ToHashSet(); }

        using var writer = new StreamWriter(stream){ NewLine = "\r\n" };
        await writer.WriteLineAsync(string.Join(",", importColumns));
        using var tenant = ps.GetTenant();
        // Ids are matched against each entry's GetHashCode, so callers must pass those values; the
        // disposer releases the entries when the method ends.
        using var entries = tenant.GetPhoneBookEntries().GetDisposer(x => uniqueIds == null || uniqueIds.Contains(x.GetHashCode()));
        foreach (var e in entries)
        {
            var convertedEntryLines = new string[]
            {
                e.FirstName,
                e.LastName,
                e.CompanyName,
                e.PhoneNumber,
                e.AddressNumberOrData0,
                e.AddressNumberOrData1,
                e.AddressNumberOrData2,
                e.AddressNumberOrData3,
                e.AddressNumberOrData4,
                e.AddressNumberOrData5,
                e.AddressNumberOrData6,
                e.AddressNumberOrData7,
                e.AddressNumberOrData8,
                e.AddressNumberOrData9
            }.Select(item => item.EscapeForCSV());
            await writer.WriteLineAsync(string.Join(",", convertedEntryLines));
        }
    }

    public static async Task<ImportResult> ImportAsync(IPhoneSystem ps, Stream csvStream)
    {
        using var tenant = ps.GetTenant();
        // The tenant is disposed only after the awaited import finishes, so CreatePhoneBookEntry
        // stays usable for every row.
        return await ImportAsync(csvStream, tenant.CreatePhoneBookEntry);
    }

    public static Task<ImportResult> ImportAsyncPersonal(IPhoneSystem ps, Stream csvStream, Extension ext)
    {
        var isMultiCompany = ps.IsMultiCompanyMode();
        // The contact cap applies only in multi-company mode; otherwise the count never runs out.
        var remainingContacts = int.MaxValue;
        if (isMultiCompany)
        {
            using var primaryGroup = ext.GetPrimaryGroup();
            if (primaryGroup is null)
            {
                // With no primary group, every row is rejected with the limit warning.
                remainingContacts = 0;
            }
            else
            {
                var maxContacts = primaryGroup.GetPersonalContactsMaxCount();
                // A max of -1 is treated as 500, so with 480 existing entries only the next 20
                // rows are accepted.
                if (maxContacts is -1) { maxContacts = 500; }
                using var entries = ext.GetPhoneBookEntries().GetDisposer();
                // If the extension is already over its cap this is negative, and every row then
                // gets the limit warning.
                remainingContacts = maxContacts - entries.Length;
            }
        }

        return ImportAsync(csvStream, ext.CreatePhoneBookEntry, remainingContacts);
    }

    static async Task<ImportResult> ImportAsync(Stream csvStream, Func<PhoneBookEntry> entryProvider, int remainingContacts = int.MaxValue)
    {
        var itemsToImport = new List<PhoneBookEntry>();
        var res = new ImportResult();

        using var streamReader = new StreamReader(csvStream);
        var r = streamReader;
        // Setting BadDataFound to null makes malformed fields get read as they are instead of
        // raising an error.
        using var csv = new CsvReader(r, new CsvConfiguration(CultureInfo.InvariantCulture) { BadDataFound = null });

        try
        {
            await csv.ReadHeaderAndValidate(requiredColumns);
            int fileLineNumber = 1;
            while (await csv.ReadAsync())
            {
                fileLineNumber++;
                // Rows past the limit are still read, and each one gets its own warning.
                if (remainingContacts <= 0)
                {
                    res.ErrorLines.Add(new ImportError(fileLineNumber, "WARNINGS.CSV_IMPORT_LIMIT_REACHED", null ));
                    continue;
                }
                // The slot is taken before validation, so a row that later fails still uses up the
                // quota.
                remainingContacts--;
                var phoneEntry = entryProvider();

                foreach (string fieldName in importColumns)
                {
                    // A column missing from the file leaves that field at the value the new entry
                    // already has.
                    if (csv.TryGetField<string>(fieldName, out var rawData))
                    {
                        // The sanitized form is computed for every column but used only in the
                        // number cases; a null result becomes empty.
                        var number = rawData.SanitizeNumber() ?? string.Empty;
                        switch (fieldName)
                        {
                            // Here continue moves to the next column, so a blank name, company or
                            // main number is never written onto the entry.
                            case (nameof(phoneEntry.FirstName)): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.FirstName = rawData; break;
                            case (nameof(phoneEntry.LastName)): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.LastName = rawData; break;
                            case ("Company"): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.CompanyName = rawData; break;
                            case ("Email"): phoneEntry.AddressNumberOrData5 = rawData; break;
                            case ("Other"): phoneEntry.AddressNumberOrData6 = rawData; break;
                            case ("Mobile"): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.PhoneNumber = number; break;
                            case ("Mobile2"): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.AddressNumberOrData0 = number; break;
                            case ("Home"): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.AddressNumberOrData1 = number; break;
                            case ("Title"): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.AddressNumberOrData2 = number; break;
                            case ("Business"): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.AddressNumberOrData3 = number; break;
                            case ("Business2"): if (string.IsNullOrWhiteSpace(rawData)) continue; phoneEntry.AddressNumberOrData4 = number; break;
                            case ("BusinessFax"): phoneEntry.AddressNumberOrData7 = number; break;
                            case ("Department"): phoneEntry.AddressNumberOrData8 = number; break;
                            case ("Pager"): phoneEntry.AddressNumberOrData9 = number; break;
                            default: break;
                        }
                    }
                }

                try
                {
                    // Validate throws on a bad entry, so only entries that pass reach the save
                    // list.
                    phoneEntry.Validate();
                    itemsToImport.Add(phoneEntry);
                }
                catch(PhoneBookValidationException ex)
                {
                    if (!string.IsNullOrEmpty(ex.Field))
                    {
                        // When the message is empty or just repeats the field name, the generic
                        // invalid key is reported instead.
                        res.ErrorLines.Add(new ImportError(fileLineNumber, ex.Field, (string.IsNullOrEmpty(ex.Message) || ex.Message == ex.Field) ? "WARNINGS.XAPI.INVALID" : ex.Message));
                        continue;
                    }
                    
                    // With no field name, the message goes in the second argument and the third is
                    // null.
                    res.ErrorLines.Add(new ImportError(fileLineNumber, ex.Message, null));
                }
                catch (System.Exception ex)
                {
                    res.ErrorLines.Add(new ImportError(fileLineNumber, ex.Message, null));
                }
            }
        }
        catch (System.Exception ex)
        {
            // A header or read failure stops the loop, but rows already accepted are still saved
            // below.
            res.Exception = ex.Message.ToString();
        }

        if (itemsToImport.Count > 0)
        {
            // Nothing is saved while rows are read; all valid entries go in a single OMSave call.
            itemsToImport.OMSave($"Imporing {itemsToImport.Count} PHONEBOOK entries");
        }
        res.importCount = itemsToImport.Count;

        return res;
    }
}
