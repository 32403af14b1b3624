/*
 * Builds a Recordings service from three things: the phone system's CALLRECORDSROOT parameter, the
 * shared data source and, when the archived-recordings remote storage reports itself enabled, a
 * lazily opened archive folder. Any exception while setting up that storage leaves the service
 * without archive support.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Filesystem;

namespace _BRIVOLIA.Recordings;

public class RecordingsFactory : IRecordingsFactory
{
    private readonly IPhoneSystem phoneSystem;
    private readonly ILoggerFactory loggerFactory;
    private readonly NpgsqlDataSource dataSource;
    private readonly Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory;
    
    public RecordingsFactory(IPhoneSystem phoneSystem, ILoggerFactory loggerFactory, NpgsqlDataSource dataSource, Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory)
    {
        this.phoneSystem = phoneSystem;
        this.loggerFactory = loggerFactory;
        this.dataSource = dataSource;
        this.remoteStorageServiceFactory = remoteStorageServiceFactory;
    }

    public IRecordings CreateRecordings()
    {
        Lazy<IFolder>? archiveStorage = null;
        try
        {
            var storage = remoteStorageServiceFactory(RemoteStorageSubsystem.REC);
            // PublicationOnly lets several first uses open the folder at the same time and keeps
            // the first result; a failure is not cached, so a later access tries again.
            if (storage.Enabled)                
                archiveStorage = new Lazy<IFolder>(() => storage.OpenFolderAsync().GetAwaiter().GetResult(), 
                                                                    LazyThreadSafetyMode.PublicationOnly);
        }
        catch (Exception)
        {
            // storage not well configured. No archive support
        }
        
        // Each call builds a new Recordings with a fresh config; the factory caches nothing.
        return new Recordings(loggerFactory, new RecordingsConfig(phoneSystem.GetRequiredParameterValue("CALLRECORDSROOT"), dataSource, archiveStorage));
    }
}
