/*
 * Contract for every registered update source: a name, plus an async check that uses the update
 * handler to return the updates found.
 */
using _BRIVOLIA.Firmwares;
using Autofac;
using GenericUtilsNet;
using ProductUpdater.Items;
using ProductUpdater.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Categories;

public interface IUpdateSource
{
    string Name { get; }

    Task<IEnumerable<IUpdate>> CheckAsync(
        ProductUpdater.Services.IUpdateHandler updateService,
        CancellationToken cancellationToken);
}
