/*
 * Loads the three remote-service managers (media servers, converters, storage nodes) into cached
 * state and database records, then runs their connection loops in the background until shutdown.
 * Start must run first. It initialises SM, opens the data layer and attaches the add, modify and
 * remove handlers, all before the loop task calls each manager's Start. Each handler turns a
 * RemoteService into the matching cache entry keyed by host, and the media-server and converter
 * handlers also write the host's geolocation to the database. StopAsync cancels the shared token,
 * stops every component and then waits for the loop task.
 */
using McuRouter.Receivers;
using NLog;

using MyPhone.Notifications;
using WebMeetingBridge.ClusterManager;

namespace McuRouter;

public class ClusterManagerRunner
{
    /// <summary>
    /// Created by Start. StopAsync waits on it, so Start must have reached the point where it
    /// creates the loop.
    /// </summary>
    private Task TaskLoop;
    /// <summary>
    /// Shared by the static record updaters. If the data layer cannot be created it is left null,
    /// and Start returns before any handler is attached.
    /// </summary>
    private static DataLayer.IDataLayer? DB = null;
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set only after Start finishes, and cleared at the end of StopAsync even when stopping threw.
    /// </summary>
    public bool Running;

    public ClusterManagerRunner()
    {
    }

    public void Start()
    {
        MyLog.Info("Starting ClusterManager...");

        // Blocks until SM is initialised, because the token source and managers read below come
        // from it.
        SM.InitAsync().Wait();

        try
        {
            DB = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);
        }
        catch (Exception)
        {
            MyLog.Error("Database connection failed.");
            // Leaves Running false with no handlers attached and no loop started.
            return;
        }

        SM.McuManager.OnItemRemoved += OnMcuRemovedAsync;
        SM.McuManager.OnItemAdded += OnMcuAddedAsync;
        SM.McuManager.OnItemModified += OnMcuModifiedAsync;

        SM.ConverterManager.OnItemRemoved += OnConverterRemovedAsync;
        SM.ConverterManager.OnItemAdded += OnConverterAddedAsync;
        SM.ConverterManager.OnItemModified += OnConverterModifiedAsync;

        SM.StorageManager.OnItemRemoved += OnStorageRemovedAsync;
        SM.StorageManager.OnItemAdded += OnStorageAddedAsync;
        SM.StorageManager.OnItemModified += OnStorageModifiedAsync;

        // The loop is bound to the shared token, so a token that is already cancelled means the
        // loop never runs.
        TaskLoop = Task.Run(() => { return MainLoopAsync(); }, SM.TokenSource.Token);

        MyLog.Info("ClusterManager started");
        Running = true;
    }

    public async Task StopAsync()
    {
        try
        {
            MyLog.Info("Stopping ClusterManager...");

            // Cancelling first lets every loop and handler that watches the token unwind while the
            // components below are stopped.
            SM.TokenSource.Cancel();

            ApiHandler.Stop();
            AudioTranscodeQueue.Stop();
            Scheduler.Stop();
            await SM.McuManager.Stop();
            await SM.ConverterManager.Stop();
            await SM.StorageManager.Stop();

            // Blocks until the main loop returns. A fault or cancellation from it surfaces here as
            // an AggregateException, which is logged.
            TaskLoop.Wait();

            MyLog.Info("ClusterManager stopped");
        }
        catch (Exception ex)
        {
            MyLog.Error(ex);
        }

        Running = false;
    }

    static async Task UpdateMcuRecord(RemoteService rs)
    {
        await DB.McuUpdateGeolocation(rs.Host, rs.Country, rs.CountryName, rs.CityName, rs.Latitude, rs.Longitude);
    }

    static async Task UpdateConverterRecord(RemoteService rs)
    {
        await DB.ConvertersUpdateGeolocation(rs.Host, rs.Country, rs.CountryName, rs.CityName, rs.Latitude, rs.Longitude);
    }

    /// <summary>
    /// Drops the old cache entry and stores a fresh one built from the changed service, then
    /// rewrites its geolocation record.
    /// </summary>
    async Task OnMcuModifiedAsync(RemoteService rs)
    {
        await SM.Mcus.Remove(rs.Host);
        await SM.Mcus.Set(rs.Host, new McuData((Mcu)rs));
        await UpdateMcuRecord(rs);
    }

    async Task OnMcuAddedAsync(RemoteService rs)
    {
        await UpdateMcuRecord(rs);
        await SM.Mcus.Set(rs.Host, new McuData((Mcu)rs));
    }

    /// <summary>
    /// Besides clearing the cache entry, removes this host from the meetings it served.
    /// </summary>
    async Task OnMcuRemovedAsync(RemoteService rs)
    {
        await SM.Mcus.Remove(rs.Host);
        await SM.Meetings.RemoveMcuAsync(rs.Host);
    }

    async Task OnConverterModifiedAsync(RemoteService rs)
    {
        await SM.Converters.Remove(rs.Host);
        await SM.Converters.Set(rs.Host, new ConverterData((Converter)rs, null));
        await UpdateConverterRecord(rs);
    }

    async Task OnConverterAddedAsync(RemoteService rs)
    {
        await UpdateConverterRecord(rs);
        await SM.Converters.Set(rs.Host, new ConverterData((Converter)rs, null));
    }

    async Task OnConverterRemovedAsync(RemoteService rs)
    {
        await SM.Converters.Remove(rs.Host);
    }

    async Task OnStorageModifiedAsync(RemoteService rs)
    {
        await SM.Storages.Remove(rs.Host);
        await SM.Storages.Set(rs.Host, new StorageData((Storage)rs, null));
        return;
    }

    async Task OnStorageAddedAsync(RemoteService rs)
    {
        await SM.Storages.Set(rs.Host, new StorageData((Storage)rs, null));
        return;
    }

    async Task OnStorageRemovedAsync(RemoteService rs)
    {
        await SM.Storages.Remove(rs.Host);
        return;
    }

    /// <summary>
    /// Starts the managers and scheduler as configured, then keeps running until the first of its
    /// reconnect loops ends.
    /// </summary>
    static async Task MainLoopAsync()
    {
        if (Config.EnableMcuManager)
        {
            await SM.McuManager.Start();
            await SM.ConverterManager.Start();
            await SM.StorageManager.Start();
        }
        else
            MyLog.Info("McuManager disabled in configuration file");

        if (Config.EnableScheduler)
            Scheduler.Start();
        else
            MyLog.Info("Scheduler disabled in configuration file");

        await ApiHandler.TryAppendSetPbxParameters(true);

        List<Task> tasks = new List<Task>();

        if (Config.UploadDocumentsToStorageServer)
        {
            var TaskConnectStorage = Task.Run(async () =>
                    {
                        await SM.StorageManager.ReconnectLoopAsync(SM.TokenSource);
                    },
                SM.TokenSource.Token);

            tasks.Add(TaskConnectStorage);
        }

        // With media servers disabled, the else branch adds an endless delay that ends only on
        // cancellation. WhenAny therefore still waits for shutdown and never gets an empty list.
        if (Config.EnableMcuManager)
        {
            var TasConnectMcu = Task.Run(async () =>
                    {
                        await SM.McuManager.ReconnectLoopAsync(SM.TokenSource);
                    },
                SM.TokenSource.Token);

            var TasConnectConverter = Task.Run(async () =>
                    {
                        await SM.ConverterManager.ReconnectLoopAsync(SM.TokenSource);
                    },
                SM.TokenSource.Token);

            tasks.Add(TasConnectMcu);
            tasks.Add(TasConnectConverter);
        }
        else
            tasks.Add(Task.Run(() => Task.Delay(TimeSpan.FromMilliseconds(-1), SM.TokenSource.Token), SM.TokenSource.Token));

        // Returns as soon as any one loop ends, for example on cancellation. The remaining loops
        // are not awaited.
        await Task.WhenAny(tasks);
    }
}
