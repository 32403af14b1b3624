/*
 * Narrows a list of updates to those whose name matches a phone model in the current
 * configuration, keeping the input order.
 */
using _BRIVOLIA.Firmwares;
using ProductUpdater.Items;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace ProductUpdater.Utilities;

public class FirmwareFilter : IUpdatesFilter
{
    private readonly IPhoneConfiguration phoneConfiguration;

    public FirmwareFilter(IPhoneConfiguration phoneConfiguration)
    {
        this.phoneConfiguration = phoneConfiguration;
    }

    public List<IUpdate> Filter(List<IUpdate> list)
    {
        var configuredPhoneModels = this.phoneConfiguration.GetConfiguredPhoneModels();

        var result = new List<IUpdate>();

        foreach (var update in list)
        {
            // Only the update name is upper-cased here, so the configured models must already be
            // upper case to match.
            if (configuredPhoneModels.Contains(update.Name?.ToUpperInvariant()))
            {
                result.Add(update);
            }
        }

        return result;
    }
}
