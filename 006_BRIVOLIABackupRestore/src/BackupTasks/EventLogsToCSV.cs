/*
 * Exports the event log table as a CSV entry named "eventlog.csv" in the support archive. The task
 * first counts the rows to set the progress maximum. It then streams the joined event and message
 * rows into an in-memory CSV, writing one line per row and adding one progress step per row. Each
 * message template has its numbered placeholders filled from the row's parameters.
 */
using System.Threading.Tasks;
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;
using System;
using LoggerNet;
using System.IO;
using ExtensionUtils;
using System.Threading;
using System.Data.Common;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
    internal class EventLogsToCSV : BaseTask
    {
        public EventLogsToCSV(_brivoliaSupportInfo owner, Func<bool> skipTask)
        {
            this.Name = "Saving Event Logs";
            this.Description = "Saving Event Logs...";
            this.HasProgress = true;
            CurrentProgressValue = 0L;
            SkipTask = skipTask;
            _action = async (_) => await WriteEventLogs(owner).ConfigureAwait(false);
        }

        private async Task WriteEventLogs(_brivoliaSupportInfo owner)
        {
            owner.Log.LogInformation("WriteEventLogs started");
            if (owner.DbConfig is null)
                throw new Exception("DbConfig is null");
            // A null count result becomes 0, so the maximum starts at zero and grows row by row in
            // WriteLogs.
            object? o = await owner.DbConfig.ExecuteScalarAsync("select count(ideventlog) from eventlog", null);
            MaxProgressValue = Convert.ToInt64(o ?? 0);
            FireProgressChanged();
            using (MemoryStream ms = new())
            {
                try
                {
                    using (StreamWriter sw = new(ms))
                    {
                        await WriteLogs(owner.DbConfig, sw);
                        // The writer buffers its output, so it is flushed and the stream rewound
                        // before the archive reads the stream from its start.
                        sw.Flush();
                        ms.Seek(0, SeekOrigin.Begin);
                        owner.ZipFile("eventlog.csv", ms);
                    }
                }
                catch (Exception ex)
                {
                    owner.Log.LogException(ex);
                }
            }
        }

        private Task WriteLogs(IDbOperationAsync db, StreamWriter sw)
        {
            sw.WriteLine("ideventlog, severity, source, eventid, timegenerated, message");


            return db.ExecuteReaderAsync("select * from eventlog join eventmessage on eventlog.eventid=eventmessage.eventid", null, row =>
                {
                    sw.Write((row["ideventlog"]?.ToString()) + ", ");
                    int severity = (int)row["entrytype"];
                    // The entrytype value becomes a label: 4 is Info, 2 is Warning, and any other
                    // value is Error.
                    if (severity == 4)
                        sw.Write("Info, ");
                    else if (severity == 2)
                        sw.Write("Warning, ");
                    else
                        sw.Write("Error, ");
                    sw.Write(row["source"]?.ToString() + ", ");
                    sw.Write(row["eventid"]?.ToString() + ", ");
                    sw.Write(row["timegenerated"]?.ToString() + ", ");
                    string mf = (string)row["message"];
                    string?[] ap = (string?[])row["params"];

                    string msg = FormatParams(mf, ap);

                    // Support csv format
                    if (msg.Contains(',')) //Coma separated need delimiter
                        sw.WriteLine("\"" + msg.Replace("\"", "\"\"") + "\"");
                    else
                        sw.WriteLine(msg);

                    CurrentProgressValue++;
                    // The join can return more rows than the count query found, so the maximum is
                    // raised to keep progress at or below it.
                    if (CurrentProgressValue > MaxProgressValue)
                        MaxProgressValue = CurrentProgressValue;
                    FireProgressChanged();
                    return Task.CompletedTask;
                }, CancellationToken.None);
        }

        /// <summary>
        /// Placeholder "%n" is replaced with args[n-1] in one pass, so inserted text is not
        /// substituted again. For example, "Trunk %1 is %2" with ["T1", "down"] gives "Trunk T1 is
        /// down". A null argument removes its placeholder.
        /// </summary>
        private static string FormatParams(string msg, params string?[] args)
        {
            return System.Text.RegularExpressions.Regex.Replace(msg, @"%(\d+)", m =>
                int.TryParse(m.Groups[1].Value, out int n) && n >= 1 && n <= args.Length ? args[n - 1] ?? string.Empty : m.Value);
        }

    }
}
