/*
 * Quartz job that sums the sizes of a set of folders and writes the total as a phone-system
 * parameter. The merged job data must hold a DirectorySizeConfig under the Config key; otherwise
 * the run throws. DisallowConcurrentExecution keeps runs of the same job from overlapping.
 */
using Quartz;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Helpers;

[DisallowConcurrentExecution]
public class DirectorySizeJob : IJob
{
    private IPhoneSystem phoneSystem;

    public DirectorySizeJob(IPhoneSystem phoneSystem)
    {
        this.phoneSystem = phoneSystem;
    }

    public const string Config = nameof(Config);

    public Task Execute(IJobExecutionContext context)
    {
        if (context.MergedJobDataMap.Get(Config) is not DirectorySizeConfig job)
        {
            throw new Exception("Invalid arguments for DirectorySizeJob");
        }

        var size = 0UL;
        foreach (var folder in job.Folders(phoneSystem))
        {
            size += GenericUtilsNet.Utilities.GetDirectorySize(folder, "*");
        }

        phoneSystem.SetParameter(job.PropertyName, size.ToString());
        return Task.CompletedTask;
    }
}

/// <summary>
/// Folders picks the folders from the phone system at run time, and PropertyName names the
/// parameter that receives the total.
/// </summary>
public record DirectorySizeConfig(Func<IPhoneSystem, string[]> Folders, string PropertyName);
