/*
 * Finds the update type of the installed phone system release. It downloads the service pack list
 * and takes the entry whose server version equals the local version. The result is cached under a
 * fixed key for an hour, so repeated calls within that time make no request.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using ProductUpdater.Categories;
using ProductUpdater.Items;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using UpdateType = ProductUpdater.Utilities.UpdateType;

namespace ProductUpdater.Services;

internal class VersionTypeService : IVersionTypeService
{
    private readonly PhoneSystemUpdateSource _phoneSystemUpdateSource;
    private readonly IUpdateHandler _updateHandler;
    private readonly ISystemAccessor _systemAccessor;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<VersionTypeService> _logger;

    public VersionTypeService(PhoneSystemUpdateSource phoneSystemUpdateSource, IUpdateHandler updateHandler, ISystemAccessor systemAccessor, IMemoryCache memoryCache, ILogger<VersionTypeService> logger)
    {
        _phoneSystemUpdateSource = phoneSystemUpdateSource;
        _updateHandler = updateHandler;
        _systemAccessor = systemAccessor;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    public async Task<UpdateType?> GetPhoneSystemVersionType(CancellationToken cancellationToken)
    {
        return await _memoryCache.GetOrCreateAsync("phoneSystemVersionType", async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(60);

			try
			{
				// Plain concatenation, so DefaultUri must end with a slash for the path to join
				// correctly; a null DefaultUri leaves only the relative path.
				string url = _systemAccessor.DefaultUri?.ToString() + "sp150/servicepackupdate.xml";

				XDocument document = await _updateHandler.LoadXmlAsync(url, cancellationToken).ConfigureAwait(false);

				IEnumerable<PhoneSystemUpdate> systemUpdates = _phoneSystemUpdateSource.GetServerList(_updateHandler, document);

				// Yields null when no entry matches the installed version.
				return systemUpdates.FirstOrDefault(systemUpdate => systemUpdate.ServerVersion == systemUpdate.LocalVersion)?.UpdateType;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Unknown exception");
				// The entry expires at once on error, so the null is not kept and the next call
				// tries the lookup again.
				entry.AbsoluteExpirationRelativeToNow = null;
				entry.AbsoluteExpiration = DateTimeOffset.UtcNow;
				return null;
			}
		});
    }
}
