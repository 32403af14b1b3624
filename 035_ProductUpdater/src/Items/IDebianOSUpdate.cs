/*
 * Contract under which the Debian OS upgrade source is resolved on its own; its items are kept out of
 * the general update lists.
 */
using ProductUpdater.Categories;

namespace ProductUpdater.Items;

public interface IDebianOSUpdate : IUpdateSource
{
}
