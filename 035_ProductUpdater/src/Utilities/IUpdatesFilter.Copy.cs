/*
 * Contract that takes a List of IUpdate and returns a List, possibly the same one.
 */
using ProductUpdater.Items;
using System.Collections.Generic;

namespace ProductUpdater.Utilities
{
    public interface IUpdatesFilter
    {
        List<IUpdate> Filter(List<IUpdate> list);
    }
}
