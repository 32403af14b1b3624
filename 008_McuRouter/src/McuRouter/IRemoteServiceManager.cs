/*
 * Builds a service's connection URL, supplies a select query string, and runs start, stop and the
 * reconnect loop.
 */
namespace McuRouter
{
    public interface IRemoteServiceManager
    {
        string GetUrl(IRemoteService service);
        string QuerySelectAll { get; }
        Task Start();
        Task Stop();

        Task ReconnectLoopAsync(CancellationTokenSource tokenSource);
    }
}
