/*
 * A Windows-only security updates installer that does nothing and completes at once.
 */
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace ProductUpdater.Services
{
    [SupportedOSPlatform("windows")]
    public class DummySecurityUpdateInstaller : ISecurityUpdatesInstaller
    {
        public Task InstallSecurityUpdates() => Task.CompletedTask;
    }
}
