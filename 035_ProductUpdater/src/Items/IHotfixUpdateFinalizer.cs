/*
 * Contract for finalizing a hotfix installation and cleaning up afterwards.
 */
using ProductUpdater.Schedule;
using ProductUpdater.Services;
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Items;

public interface IHotfixUpdateFinalizer
{
    void Cleanup();
    Task FinalizeUpdateAsync();
}
