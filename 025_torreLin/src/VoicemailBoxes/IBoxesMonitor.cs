/*
 * Runs one iteration asynchronously with a cancellation token; whoever resolves an instance must
 * dispose it.
 */
namespace _torreLin.VoicemailBoxes;

internal interface IBoxesMonitor : IDisposable
{
    Task RunIteration(CancellationToken waitingEvent);
}
