/*
 * An update item that acts as its own update source. CheckAsync reads the local version and then
 * the server version, and returns the item itself as the only result. Cancellation is swallowed
 * silently and any other failure is logged as a warning; both return an empty list, so a failing
 * item simply drops out of the check.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Categories;
using ProductUpdater.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ProductUpdater.Items;

/// <summary>
/// Update item that is its own update source
/// </summary>
internal class UpdateSubject : Update, IUpdateSource
{
    protected readonly ILogger<Update> _log;

    public UpdateSubject(ILogger<Update> log) : base(log) => _log = log;

    /// <summary>
    /// Creates new update item based on given element
    /// </summary>
    public UpdateSubject(ILogger<Update> log, XElement element) : base(log, element) => _log = log;

    public async Task<IEnumerable<IUpdate>> CheckAsync(IUpdateHandler updateService, CancellationToken cancellationToken)
    {
        try
        {
            _log.LogInformation("Reading local version for {Name}", Name);
            // Both arguments are null. With the base implementation, TargetDirectory must
            // therefore be set, or the ArgumentNullException is logged below and nothing is
            // returned.
            ReadLocalVersion(null, null, updateService);

            await ReadServerVersionAsync(updateService, cancellationToken).ConfigureAwait(false);

            return new[] { this }; // return this item
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception e)
        {
            _log.LogWarning("{Name}:\n{Message}", Name, e.Message);
        }

        return Array.Empty<IUpdate>();
    }
}
