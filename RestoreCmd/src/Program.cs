/*
 * The restore program: restores one backup archive into this machine's phone system, database and
 * data folders with 006's restore as 044's BackupRestoreUtils.CreateRestore makes it. It takes
 * the command line 048's RestoreJob passes: -l <log file> -f <archive> [-failover] [-pwd=<password>].
 * Exit code 0 when the restore ran without errors, 1 otherwise.
 */
using _BRIVOLIA.BackupRestore.Helpers;
using _BRIVOLIA.Extension.Hosting;
using Autofac;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Mono.Options;
using SOLLAVEX.Configuration;

namespace RestoreCmd;

internal static class Program
{
    private static int Main(string[] args)
    {
        string logFilename = null, file = null, password = null;
        var failover = false;
        new OptionSet
        {
            { "l=", "log file", v => logFilename = v },
            { "f=", "backup archive to restore", v => file = v },
            { "failover", "restore on a failover node", v => failover = v != null },
            { "pwd=", "password of an encrypted archive", v => password = v },
        }.Parse(args);
        if (string.IsNullOrEmpty(file))
        {
            Console.Error.WriteLine("usage: RestoreCmd -l <log file> -f <backup.zip> [-failover] [-pwd=<password>]");
            return 1;
        }

        using var loggerFactory = LoggerFactory.Create(b =>
        {
            if (!string.IsNullOrEmpty(logFilename)) b.AddProvider(new SimpleLoggerNetLoggerProvider(logFilename, true));
            else b.AddConsole();
        });
        var logger = loggerFactory.CreateLogger("RestoreCmd");
        try
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(ApplicationConfiguration.FromPhoneSystem("RestoreCmd"));
            builder.AddPhoneSystem();
            builder.RegisterType<NpgsqlDbOperation>().As<IDbOperationAsync>().SingleInstance();
            builder.RegisterNpgsqlDataSource();
            using var container = builder.Build();

            logger.LogInformation("Restoring {File}{Failover}", file, failover ? " on a failover node" : "");
            using var restore = new BackupRestoreUtils(container.Resolve<IPhoneSystem>())
                .CreateRestore(PathUtils.GetAppDataInstancePath(), container.Resolve<IDbOperationAsync>(), logger);
            if (!string.IsNullOrEmpty(password))
            {
                restore.SetPassword(password);
                restore.EncryptionEnabled = true;
            }
            restore.StartRestore(() => File.OpenRead(file), false);
            restore.WaitForFinish();
            foreach (var error in restore.Exceptions)
                logger.LogError(error, "Restore error");
            logger.LogInformation("Restore finished: {Count} error(s)", restore.Exceptions.Count);
            return restore.Exceptions.Count == 0 ? 0 : 1;
        }
        catch (Exception e)
        {
            // a missing archive or settings file: logged, and the exit code of a failed restore
            logger.LogError(e, "Restore error");
            return 1;
        }
    }
}
