/*
 * Contract with a single async step that finalizes a Debian upgrade.
 */
using GenericUtilsNet;
using ProductUpdater.Items;
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Services;

public interface IDebianUpgradeService
{
    Task FinalizeUpdate();
}
