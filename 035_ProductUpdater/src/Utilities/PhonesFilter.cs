/*
 * Keeps only updates whose file name is the template file of some phone device attached to an
 * extension, in input order.
 */
using ProductUpdater.Items;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Utilities;

public class PhonesFilter : IUpdatesFilter
{
    private readonly IPhoneSystem phoneSystemAccessor;

    public PhonesFilter(IPhoneSystem phoneSystemAccessor)
    {
        this.phoneSystemAccessor = phoneSystemAccessor;
    }

    public List<IUpdate> Filter(List<IUpdate> list)
    {
        var extensions = this.phoneSystemAccessor.GetExtensions();

        // The set compares ordinally and ignores case, so an update file name matches whatever
        // case the devices' templates use.
        var files = extensions
            .SelectMany(e => e.PhoneDevices)
            .Select(p => p.TemplateFilename)
            .Distinct()
            .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);

        return list.Where(i => files.Contains(i.Filename)).ToList();
    }
}
