/*
 * Bundles the settings for one CSV user import: flags, a header check run against the CsvReader,
 * and a per-row validator that maps an Extension and its row number to an optional ImportError.
 * Default requires the Number and Department headers. WcAdmin requires the name headers, turns on
 * SimpleImport and rejects any row that has no name at all.
 */
namespace XAPI.Services.ImportExport;
using CsvHelper;
using SOLLAVEX.Configuration;

public class ParsingOptions
{
    public bool InitFriendlyName { get; init; }
    public bool SimpleImport { get; init; }
    public Func<CsvReader, Task> RequiredColumnsFunc { get; init; } = (reader) => Task.CompletedTask;
    public Func<Extension, int, ImportError?> InstanceValidationFunc { get; init; } = (dn, row) => null;
    public string[]? RequiredColumns { get; init; }

    public static ParsingOptions Default() => new ParsingOptions {
        InitFriendlyName = true,
        RequiredColumnsFunc = (reader) => reader.ReadHeaderAndValidate(["Number", "Department"]),
    };

    public static ParsingOptions WcAdmin() => new ParsingOptions {
        SimpleImport = true,
        InitFriendlyName = true,
        RequiredColumnsFunc = (reader) => reader.ReadHeaderAndValidate(["LastName", "FirstName", "Department"]),
        InstanceValidationFunc = (ex, row) => {
            // The concatenation is empty only when both names are null or empty, so a row with
            // either name alone passes.
            if (string.IsNullOrEmpty(ex.FirstName + ex.LastName)) {
                return new ImportError(row, "FirstName|LastName", "_i18n.FnOrLn");
            }
            return null;
        },
    };
}
