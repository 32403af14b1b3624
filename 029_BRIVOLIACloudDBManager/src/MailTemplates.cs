/*
 * Replaces the default mail-template rows in the Parameter table with the XML templates embedded
 * in this assembly, sending everything in one batch over the given open connection. Existing rows
 * matching both the _DEFAULT and the _PARAMETERS name patterns are deleted first, then one row is
 * inserted per matching resource.
 */
using Npgsql;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager;

public static partial class MailTemplates
{
    /// <summary>
    /// Selects only resources embedded under a Resources.MailTemplates folder.
    /// </summary>
    [GeneratedRegex(@"\.Resources\.MailTemplates\.", RegexOptions.Compiled)]
    private static partial Regex MailTemplate();

    public static void AddTemplates(NpgsqlConnection npgsqlConnection)
    {
        using var batch = npgsqlConnection.CreateBatch();

        // The deletes are queued ahead of the inserts, so a rerun does not leave duplicate names.
        batch.BatchCommands.Add(new NpgsqlBatchCommand(
            "delete from Parameter where name like 'MAILTEMPLATE_%_DEFAULT'"));
        batch.BatchCommands.Add(new NpgsqlBatchCommand(
            "delete from Parameter where name like 'MAILTEMPLATE_%_PARAMETERS'"));

        var assembly = Assembly.GetExecutingAssembly();
        foreach (var resourceName in assembly.GetManifestResourceNames()
                    .Where(name => MailTemplate().IsMatch(name)))
        {
            // The name is the segment between the last two dots; e.g.
            // "App.Resources.MailTemplates.Welcome.xml" gives MAILTEMPLATE_Welcome_DEFAULT.
            var lastIndexOfExtensionIndex = resourceName.LastIndexOf('.');
            var terminalNameIndex = resourceName.LastIndexOf('.', lastIndexOfExtensionIndex - 1);
            var parameterName = $"MAILTEMPLATE_{resourceName.Substring(terminalNameIndex + 1, lastIndexOfExtensionIndex - terminalNameIndex - 1)}_DEFAULT";

            using var resourceStream = assembly.GetManifestResourceStream(resourceName) ??
                                     throw new Exception("Stream not found for " + resourceName);

            using var reader = new StreamReader(resourceStream);

            var templateResourceConfig = reader.ReadToEnd();
            // The whole XML becomes the value and its root descr attribute the description; a
            // resource without that attribute throws before the batch is sent.
            var desc = SafeXDocument.Parse(templateResourceConfig).Root?.Attribute("descr")?.Value ??
                       throw new Exception("Description not found for " + resourceName);

            batch.BatchCommands.Add(new NpgsqlBatchCommand(
                "insert into Parameter(name, description, parametertype, value) values ($1, $2, 0, $3)")
            {
                Parameters =
                {
                    new NpgsqlParameter { Value = parameterName },
                    new NpgsqlParameter { Value = desc },
                    new NpgsqlParameter { Value = templateResourceConfig },
                }
            });
        }

        // Nothing is sent until here; all queued commands run together and the scalar result is
        // discarded.
        _ = batch.ExecuteScalar();
    }
}
