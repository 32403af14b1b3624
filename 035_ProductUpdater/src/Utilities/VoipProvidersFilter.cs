/*
 * A filter that passes every update through unchanged, returning the same list instance it was
 * given.
 */
using ProductUpdater.Items;
using System.Collections.Generic;

namespace ProductUpdater.Utilities;

public class VoipProvidersFilter : IUpdatesFilter
{
    public VoipProvidersFilter()
    {
    }

    public List<IUpdate> Filter(List<IUpdate> list)
    {
        // no filtering for now
        return list;
    }
}
