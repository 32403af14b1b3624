/*
 * Windows-only phone system update. Everything except installation comes from PhoneSystemUpdate,
 * and installation passes DownloadLink to WindowsPhoneSystemUpdate.InstallUpdate.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ProductUpdater.Exceptions;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Items
{
    [SupportedOSPlatform("windows")]
    public sealed class WindowsUpdate : PhoneSystemUpdate
    {
        private readonly WindowsPhoneSystemUpdate _phoneSystemUpdate;

        public WindowsUpdate(WindowsPhoneSystemUpdate phoneSystemUpdate, ILogger<WindowsUpdate> log, ISystemAccessor systemAccessor, XElement element)
            : base(log, systemAccessor, element)
        {
            _phoneSystemUpdate = phoneSystemUpdate;
        }

        public override Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
        {
            // Runs on the thread pool: the returned task completes when InstallUpdate does, and its
            // outcome and exceptions reach the caller. The token only stops the task if it
            // is cancelled before it starts, and LocalVersion is not changed here.
            var installTask = Task.Run(() =>
            {
                _phoneSystemUpdate.InstallUpdate(DownloadLink);
            }, cancellationToken);
            return installTask;
        }
    }
}
