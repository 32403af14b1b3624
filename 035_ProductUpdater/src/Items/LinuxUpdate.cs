/*
 * Starts the Linux phone system installation in the background. UpdateAsync returns a completed
 * task right away and exposes the running work as UpdateTask. Errors are logged and rethrown, so
 * UpdateTask faults. The security-update flag is read when the task runs, so
 * SetInstallSecurityUpdate must be called before that.
 */
using System.Runtime.Versioning;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

[SupportedOSPlatform("linux")]
public sealed class LinuxUpdate : PhoneSystemUpdate
{
    private readonly LinuxPhoneSystemUpdate _phoneSystemUpdate;
    private readonly ILogger<LinuxUpdate> _log;

    public Task UpdateTask { get; private set; } = Task.CompletedTask;

    public LinuxUpdate(LinuxPhoneSystemUpdate phoneSystemUpdate, ILogger<LinuxUpdate> log) : base(log)
    {
        _log = log;
        _phoneSystemUpdate = phoneSystemUpdate;
    }

    public LinuxUpdate(LinuxPhoneSystemUpdate phoneSystemUpdate, ILogger<LinuxUpdate> log, ISystemAccessor systemAccessor, XElement element)
        : base(log, systemAccessor, element)
    {
        _log = log;
        _phoneSystemUpdate = phoneSystemUpdate;
    }

    public override Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        // The token is only passed to Task.Run. It stops the work from starting if it is already
        // cancelled, but it is not handed to InstallUpdate.
        UpdateTask = Task.Run(() =>
        {
            try
            {
                _phoneSystemUpdate.InstallUpdate(ServerVersion, _installSecurityUpdates);
            }
            catch (Exception ex)
            {
                _log.LogError("{ErrorMessage}", ex.Message);
                // Rethrowing makes UpdateTask fault, so anyone awaiting it sees the failure.
                throw;
            }
        }, cancellationToken);

        return Task.CompletedTask;
    }

    private bool _installSecurityUpdates;
    internal void SetInstallSecurityUpdate() => _installSecurityUpdates = true;
}
