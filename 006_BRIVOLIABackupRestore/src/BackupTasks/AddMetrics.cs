/*
 * Writes service metrics into the support archive. Each provider in the owner's MetricsProviders
 * yields a stream, which is zipped under the Metrics folder with that provider's file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.BackupRestore.BackupTasks;

internal class AddMetrics: BaseTask
{
    public AddMetrics(_brivoliaSupportInfo owner, Func<bool> skipTask)
    {
        Name = "Saving metrics from services";
        Description = "Saving metrics...";

        HasProgress = true;
        CurrentProgressValue = 0;

        SkipTask = skipTask;

        _action = _ =>
        {
            WriteMetrics(owner, this, owner.MetricsProviders);
        };
    }

    internal static void WriteMetrics(_brivoliaSupportInfo owner, AddMetrics task, IReadOnlyDictionary<string, Func<Stream>> providers)
    {
        owner.Log.LogInformation("Writting metrics started");

        task.CurrentProgressValue = 0;
        // The maximum equals the provider count. Progress advances once per provider even when the
        // provider fails, so it always reaches its end.
        task.MaxProgressValue = providers.Count;

        foreach (var (filename, provider) in providers)
        {
            try
            {
                using var stream = provider.Invoke();

                // A provider that returns null adds nothing to the archive.
                if (stream != null)
                {
                    owner.ZipFile(Path.Combine("Metrics", filename), stream);
                }
            }
            catch (Exception e)
            {
                // A failing provider is logged, and the remaining providers still run.
                owner.Log.LogError(e, "An error occurred while writing `{Filename}`", filename);
            }

            task.CurrentProgressValue++;
            task.FireProgressChanged();
        }

        owner.Log.LogInformation("Writting metrics finished");
    }
}
