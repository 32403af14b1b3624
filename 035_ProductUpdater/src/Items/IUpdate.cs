/*
 * Defines one updatable item: its local and server versions, display text, category and the system
 * versions it applies to, and whether it is ignored or out of date. It reads its installed version
 * from a base directory and category, and installs itself through the update handler. IUpdateType
 * adds a settable update type.
 */
using GenericUtilsNet;
using ProductUpdater.Categories;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Items;


public interface IUpdate
{
    string? Image { get; set; }
    string LocalVersion { get; set; }
    string ServerVersion { get; set; }
    string? Description { get; set; }
    string? DescriptionLink { get; set; }
    Guid Guid { get; }
    string Filename { get; }
    string Category { get; set; }
    bool Ignore { get; set; }
    string Name { get; set; }
    bool OutOfDate { get; }

    Version[] PbxVersions { get; }

    bool IsShownInCounter();
    void ReadLocalVersion(string baseDir, string category, IUpdateHandler updateService);
    Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken);
}


public interface IUpdateType
{
    UpdateType UpdateType { get; set; }
}
