/*
 * Shared feed reader for list-style update categories. CheckAsync loads the file Name + "/" + list
 * file name. BuildOutOfDateList then turns each selected XML element into an update through the
 * item factory and reads its installed version from the local template directory under the same
 * Name. The optional Filter, when set, decides which of those updates are returned.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Items;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ProductUpdater.Categories;

internal class UpdateSource<T> : IUpdateSource, IOnStartupUpdater where T : IUpdate
{
    private readonly ILogger<UpdateSource<T>> _log;
    private readonly string _list_filename;
    private readonly Func<XElement, T> _loadItem;
    private readonly Func<XDocument, IEnumerable<XElement>> _readListOfUpdate;

    public UpdateSource(ILogger<UpdateSource<T>> _log, string directory, string filename, Func<XElement, T> loadItem, Func<XDocument, IEnumerable<XElement>> readListOfItems)
    {
        this._log = _log;
        _list_filename = filename;
        _loadItem = loadItem;
        _readListOfUpdate = readListOfItems;
        // The directory also serves as the source's Name, which is used both in the feed path and
        // as the local template subfolder.
        Name = directory;
    }

    public IUpdatesFilter? Filter { get; set; }

    public string Name { get; }


    private string ListUri => Name + "/" + _list_filename;

    /// <summary>
    /// A document without a root makes this throw. Because it is enumerated inside
    /// BuildOutOfDateList's try block, the error is logged there and an empty list goes on to the
    /// filter.
    /// </summary>
    public static IEnumerable<XElement> DefaultItemListReader(XDocument doc) => doc.Root!.Elements();

    private List<IUpdate> BuildOutOfDateList(IUpdateHandler updateService, XDocument doc)
    {
        var updates = new List<IUpdate>();
        try
        {
            // Every item is kept even when reading its local version failed, and this source
            // applies no target OS check.
            foreach (var item in _readListOfUpdate(doc))
            {
                if (item == null)
                {
                    continue;
                }
                //build a new update object from the XML node
                var update = _loadItem(item);
                try
                {
                    update.ReadLocalVersion(updateService.LocalTemplateDir, Name, updateService);
                }
                catch (ObjectDisposedException) { }
                catch (TaskCanceledException) { }
                catch (Exception e)
                {
                    _log.LogError(e, "{Name}", update.Name);
                }
                updates.Add(update);
            }
        }
        catch (ObjectDisposedException) { }
        catch (TaskCanceledException) { }
        catch (Exception e)
        {
            _log.LogError(e, "BuildOutOfDateList");
        }
        // The filter also runs on a partial or empty list left after an error.
        if (Filter != null)
        {
            updates = Filter.Filter(updates);
        }
        return updates;
    }

    public async Task<IEnumerable<IUpdate>> CheckAsync(IUpdateHandler updateService, CancellationToken cancellationToken)
    {
        var doc = await updateService.LoadXmlAsync(ListUri, cancellationToken).ConfigureAwait(false);
        return BuildOutOfDateList(updateService, doc);
    }
}
