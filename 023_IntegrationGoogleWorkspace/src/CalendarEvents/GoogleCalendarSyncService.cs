/*
 * Keeps per-user Quartz jobs and calendar watch channels in line with each user's primary
 * calendar. Public methods only post requests to a splitter block, which handles one request at a
 * time and hands per-user work to a per-user block, so one user's requests run in order while
 * different users run side by side, capped by a shared semaphore. A full sync first clears every
 * user block, then walks the directory and queues, for each enabled user, a job rebuild followed
 * by a new watch channel. A rebuild deletes the user's job and schedules one trigger per matching
 * event between now and the shared sync window end.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;
using TimeZoneConverter;

namespace Integration.Google.Workspace.CalendarEvents;

internal sealed class GoogleCalendarSyncService : IGoogleCalendarSyncService, IDisposable
{
    /// <summary>
    /// Google Calendar's alias for the user's own calendar, used both for listing events and for
    /// watching it.
    /// </summary>
    private const string MainCalendarId = "primary";
    /// <summary>
    /// At most this many user syncs talk to the calendar API at once; further user blocks wait on
    /// the semaphore.
    /// </summary>
    private const int MaxParallelSyncRequests = 10;
    
    /// <summary>
    /// Runs with the default parallelism of one, so only one handler at a time reads or writes
    /// processingBlocksByUserId and no lock is needed.
    /// </summary>
    private readonly ActionBlock<SyncRequest> splitterBlock;

    private readonly SemaphoreSlim semaphoreForSync = new(MaxParallelSyncRequests);
    private readonly CancellationTokenSource cancellationTokenSource = new();
    private readonly Dictionary<string, ActionBlock<SyncRequest>> processingBlocksByUserId = new();
    /// <summary>
    /// Concurrent because user blocks for different users add and remove channels in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, Channel> allSubscriptionsByUserId = new();
    /// <summary>
    /// Set by the public SyncAll before it posts its requests; read later as the end of the event
    /// listing window and to derive the channel lifetime, so Update uses whatever value was set
    /// last.
    /// </summary>
    private DateTimeOffset syncWindowEndsAt;
    
    private readonly Func<string, CalendarService> calendarServiceProvider;
    private readonly IGoogleDirectoryService directoryService;
    private readonly TaskScheduler taskScheduler;
    private readonly IScheduler scheduler;
    private readonly IPhoneSystem phoneSystem;
    private readonly IGoogleConfigurationRepository configurationRepository;
    private readonly ILogger<GoogleCalendarSyncService> logger;
    
    public GoogleCalendarSyncService(
        Func<string, CalendarService> calendarServiceProvider,
        IGoogleDirectoryService directoryService,
        IScheduler scheduler, 
        IPhoneSystem phoneSystem, 
        IGoogleConfigurationRepository configurationRepository, 
        TaskScheduler taskScheduler, 
        ILogger<GoogleCalendarSyncService> logger)
    {
        this.calendarServiceProvider = calendarServiceProvider;
        this.directoryService = directoryService;
        this.logger = logger;
        this.taskScheduler = taskScheduler;
        this.scheduler = scheduler;
        this.phoneSystem = phoneSystem;
        this.configurationRepository = configurationRepository;
        
        splitterBlock = new ActionBlock<SyncRequest>(async request =>
        {
            switch (request)
            {
                case SyncRequest.UpdateSubscriptionsAndSyncEvents processRequest:
                    GetOrCreateProcessingBlock(processRequest.UserId).Post(processRequest);
                    break;
                case SyncRequest.SyncEvents outerRequest:
                    GetOrCreateProcessingBlock(outerRequest.UserId).Post(outerRequest);
                    break;
                case SyncRequest.Clear clearRequest:
                    GetOrCreateProcessingBlock(clearRequest.UserId).Post(clearRequest);
                    break;
                case SyncRequest.ClearAll:
                    // Awaited, so the next queued request starts only after every user block has
                    // drained.
                    await CompleteAllBlocksAsync();
                    break;
                case SyncRequest.SyncAll:
                    // This handler runs inside the splitter, so new user blocks are created on the
                    // splitter's single thread.
                    await SyncAll(cancellationTokenSource.Token);
                    break;
                default:
                    throw new ArgumentException($"Invalid type `{request}`");
            }
        }, new ExecutionDataflowBlockOptions
        {
            TaskScheduler = taskScheduler,
            CancellationToken = cancellationTokenSource.Token
        });
    }

    public void Dispose()
    {
        // User blocks are dropped from the dictionary without being completed; cancelling the
        // shared token is what stops them.
        cancellationTokenSource.Cancel();
        splitterBlock.Complete();
        splitterBlock.Completion.ContinueWith(_ => RemoveAllActionFromDictionary(), TaskScheduler.Default);
    }
    
    public void Clear(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        splitterBlock.Post(new SyncRequest.Clear { UserId = userId });
    }
    
    public void ClearAll()
    {
        splitterBlock.Post(new SyncRequest.ClearAll());
    }

    public void Update(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        splitterBlock.Post(new SyncRequest.SyncEvents { UserId = userId });
    }

    public void SyncAll(DateTimeOffset syncWindowEndsAt)
    {
        this.syncWindowEndsAt = syncWindowEndsAt;
        
        // The order matters: ClearAll finishes removing all old jobs and channels before SyncAll
        // starts creating new ones.
        splitterBlock.Post(new SyncRequest.ClearAll());
        splitterBlock.Post(new SyncRequest.SyncAll());
    }

    private async Task SyncAll(CancellationToken cancellationToken)
    {
        logger.LogInformation("SyncAll started");
        
        // Runs once per full sync and before any user request of this run is queued, so every
        // channel token built in CreateNewChannel comes after it.
        NotificationSecretCalendar.RotateSecrets(phoneSystem);

        var config = configurationRepository.Configuration.UserSyncConfiguration;
        // One duration for all users; with a window ending seven days from now the channel ttl is
        // about 604800 seconds.
        var subscriptionDuration = syncWindowEndsAt - DateTimeOffset.UtcNow;

        await foreach (var user in directoryService.GetUsersAsync(cancellationToken))
        {
            // Users not enabled get no request and no block.
            if (config.IsUserEnabledToSync(user.Id))
            {
                // Posted straight to the user block rather than through the splitter, since this
                // code already runs in the splitter.
                GetOrCreateProcessingBlock(user.Id).Post(new SyncRequest.UpdateSubscriptionsAndSyncEvents
                {
                    UserId = user.Id,
                    SubscriptionDuration = subscriptionDuration
                });
            }
        }
        
        logger.LogInformation("SyncAll ended");
    }

    private async Task CompleteAllBlocksAsync()
    {
        logger.LogInformation("Complete all blocks started");
        
        if (processingBlocksByUserId.Count > 0)
        {
            var tasks = new List<Task>(processingBlocksByUserId.Count);

            foreach (var (k, v) in processingBlocksByUserId)
            {
                // Clear is posted before Complete, so it runs after any request already queued for
                // that user and then lets the block finish.
                v.Post(new SyncRequest.Clear { UserId = k });
                v.Complete();

                tasks.Add(v.Completion);
                // In .NET 8, removing from a Dictionary while enumerating it does not invalidate
                // the enumerator.
                processingBlocksByUserId.Remove(k);
            }

            // ClearAll ends only when every user's job deletion and channel stop has run.
            await Task.WhenAll(tasks);
        }
        
        logger.LogInformation("Complete all blocks ended");
    }

    private ActionBlock<SyncRequest> GetOrCreateProcessingBlock(string userId)
    {
        if (processingBlocksByUserId.TryGetValue(userId, out var actionByUserId))
        {
            return actionByUserId;
        }

        // A new block has the default parallelism of one, which keeps each user's requests
        // strictly in order.
        return processingBlocksByUserId[userId] = new ActionBlock<SyncRequest>(async req =>
        {
            switch (req)
            {
                case SyncRequest.Clear clearReq:
                {
                    try
                    {
                        await scheduler.DeleteJob(CreateJobKey(clearReq.UserId));
                        
                        // TryRemove makes sure a given channel is stopped at most once; any
                        // failure here is only logged.
                        if (allSubscriptionsByUserId.TryRemove(userId, out var channel))
                        {
                            using var service = calendarServiceProvider.Invoke(userId);
                            await service.Channels.Stop(channel).ExecuteAsync();
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Can't delete job");
                    }
                    break;
                }

                case SyncRequest.UpdateSubscriptionsAndSyncEvents process:
                {
                    // Acquired before the try, so the finally releases only a slot that was
                    // actually taken.
                    await semaphoreForSync.WaitAsync();
                    
                    try
                    {
                        try
                        {
                            var userId = process.UserId;
                            using var service = calendarServiceProvider.Invoke(userId);

                            // The old channel is stopped first, so each user has at most one live
                            // channel after this request.
                            if (allSubscriptionsByUserId.TryRemove(userId, out var channel))
                            {
                                await service.Channels.Stop(channel).ExecuteAsync();
                            }

                            // Events are synced before the subscription; if that throws, no new
                            // channel is created and the user stays unwatched until the next full
                            // sync.
                            await SyncEventsToQuartz(process.UserId, service);
                            await UpdateCalendarSubscriptions(service, userId, process.SubscriptionDuration);
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Can't sync events with quartz");
                        }
                    }
                    finally
                    {
                        semaphoreForSync.Release();
                    }
                    
                    break;
                }
                
                // Rebuilds jobs only; the user's current channel is left as it is.
                case SyncRequest.SyncEvents outerRequest:
                {
                    await semaphoreForSync.WaitAsync();
                    
                    try
                    {
                        try
                        {
                            using var service = calendarServiceProvider.Invoke(outerRequest.UserId);

                            await SyncEventsToQuartz(outerRequest.UserId, service);
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Can't sync events with quartz");
                        }
                    }
                    finally
                    {
                        semaphoreForSync.Release();
                    }
                    
                    break;
                }
            }

        }, new ExecutionDataflowBlockOptions
        {
            TaskScheduler = taskScheduler,
            CancellationToken = cancellationTokenSource.Token
        });
    }

    private async Task SyncEventsToQuartz(string userId, CalendarService service)
    {
        var jobKey = CreateJobKey(userId);
        // Deleting first removes triggers for events that were moved or cancelled; if nothing
        // matches below, the user ends up with no job at all.
        await scheduler.DeleteJob(jobKey);

        // The current instant, not midnight.
        var startOfCurrentDay = DateTimeOffset.UtcNow;
        var syncWindow = syncWindowEndsAt;

        var request = service.Events.List(MainCalendarId);
        request.TimeMinDateTimeOffset = startOfCurrentDay;
        request.TimeMaxDateTimeOffset = syncWindow;
        // Expands recurring events into single instances, which the calendar API requires for
        // ordering by start time.
        request.SingleEvents = true;
        request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
        
        var events = await request.ExecuteAsync();
        var items = new List<Event>(events.Items);
        for (var page = events; page.NextPageToken != null;)
        {
            request.PageToken = page.NextPageToken;
            page = await request.ExecuteAsync();
            items.AddRange(page.Items);
        }
        var triggers = new List<ITrigger>();
        // The calendar's own zone name, converted by TimeZoneConverter; UTC is used when the name
        // is missing or unknown.
        var timeZoneInfo = TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(events.TimeZone, out var timezone) ? timezone : TimeZoneInfo.Utc;
            
        foreach (var @event in items)
        {
            // Events of any other type produce no trigger.
            if (GetProfileName(@event) is not {} profileName)
            {
                continue;
            }

            triggers.Add(CreateTrigger(Convert(@event, timeZoneInfo, profileName), userId));
        }
            
        if (triggers.Count != 0)
        {
            logger.LogTrace("Scheduled for presence change {Count} jobs for {UserId}", triggers.Count, userId);
            
            var job = JobBuilder.Create<GoogleWorkspaceChangeProfileJob>().WithIdentity(jobKey).Build();
            // One job per user holds all triggers; replace set to true overwrites any job with the
            // same key.
            await scheduler.ScheduleJob(job, triggers, true);
        }
    }

    private static string? GetProfileName(Event @event)
    {
        // "default" and "focusTime" both map to "Out of office", "outOfOffice" maps to "Away", and
        // every other type maps to null.
        return @event.EventType switch
        {
            "default" => "Out of office",
            "focusTime" => "Out of office",
            "outOfOffice" => "Away",
            _ => null
        };
    }

    private static TriggerParams Convert(Event @event, TimeZoneInfo timezone, string profileName)
    {
        DateTimeOffset startTime;

        // All-day events carry only a date, which is read as midnight in the calendar's zone.
        if (@event.Start.DateTimeDateTimeOffset is null)
        {
            var day = DateOnly.ParseExact(@event.Start.Date, "yyyy-MM-dd");
            var date = new DateTime(day, TimeOnly.MinValue);
            
            // For a zone at +02:00, an all-day event starts at local midnight, which is 22:00 UTC
            // on the previous day.
            startTime = new DateTimeOffset(date, timezone.GetUtcOffset(date));
        }
        else
        {
            startTime = @event.Start.DateTimeDateTimeOffset.Value;
        }
        
        DateTimeOffset endTime;

        if (@event.End.DateTimeDateTimeOffset is null)
        {
            var day = DateOnly.ParseExact(@event.End.Date, "yyyy-MM-dd");
            var date = new DateTime(day, TimeOnly.MinValue);
            
            endTime = new DateTimeOffset(date, timezone.GetUtcOffset(date));
        }
        else
        {
            endTime = @event.End.DateTimeDateTimeOffset.Value;
        }
        
        return new TriggerParams(startTime, endTime, profileName);
    }

    private static ITrigger CreateTrigger(TriggerParams triggerParams, string userId)
    {
        // With no schedule the trigger fires once at the event start; the job reads the profile,
        // the end time as a string and the user id from the job data.
        return TriggerBuilder.Create()
            .UsingJobData("profile", triggerParams.ProfileName)
            .UsingJobData("expiresAt", triggerParams.EndTime.ToString())
            .UsingJobData("UserId", userId)
            .StartAt(triggerParams.StartTime)
            .Build();
    }
    
    private async Task UpdateCalendarSubscriptions(CalendarService service, string userId, TimeSpan subscriptionDuration)
    {
        // Watches the same calendar whose events were just listed.
        var channel = await service.Events.Watch(CreateNewChannel(userId, in subscriptionDuration), MainCalendarId).ExecuteAsync();
        // The earlier TryRemove in the same request normally leaves this key empty, so the new
        // channel is stored.
        allSubscriptionsByUserId.TryAdd(userId, channel);
    }

    private Channel CreateNewChannel(string userId, in TimeSpan subscriptionDuration)
    {
        return new Channel
        {
            Address = GoogleWorkspaceUtils.GetNotificationsUri(phoneSystem, $"goowork/calendar/{userId}"),
            Type = "web_hook",
            Token = NotificationSecretCalendar.GenerateToken(phoneSystem, userId),
            Id = SecurityUtils.GenerateRandomGuid(),
            Params__ = new Dictionary<string, string>
            {
                ["ttl"] = ((int)subscriptionDuration.TotalSeconds).ToString()
            }
        };
    }

    private void RemoveAllActionFromDictionary()
    {
        // Keys are copied to a list first, then removed one by one.
        foreach (var key in processingBlocksByUserId.Select(x => x.Key).ToList())
        {
            processingBlocksByUserId.Remove(key);
        }
    }
    
    private static JobKey CreateJobKey(string userId)
    {
        // Name is the user id and group is the class name, so each user has exactly one job key.
        return new JobKey(userId, $"{nameof(GoogleCalendarSyncService)}");
    }

    /// <summary>
    /// Start and end instants with the profile name, handed from Convert to CreateTrigger.
    /// </summary>
    private record TriggerParams(DateTimeOffset StartTime, DateTimeOffset EndTime, string ProfileName);
}
