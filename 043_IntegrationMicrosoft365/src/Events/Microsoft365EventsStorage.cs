/*
 * Turns sync, remove and replace requests into per-user Quartz jobs whose triggers fire at each
 * upcoming event's start. The public methods only post a request to one splitter ActionBlock. That
 * block handles ReplaceAll itself and routes every other request to a per-UPN ActionBlock, which
 * is created on first use and kept in _processingBlocks. As a result, one user's requests run one
 * after another in order, while different users run concurrently, and no more than ten syncs read
 * Graph at the same time. A sync rebuilds the user's job from two days of events. A remove deletes
 * that job.
 */
using System.Threading.Tasks.Dataflow;

using Integration.Microsoft365.Storing;

using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using System.Globalization;

using Quartz;

using JobKey = Quartz.JobKey;
using JobBuilder = Quartz.JobBuilder;
using TriggerBuilder = Quartz.TriggerBuilder;
using System.Collections.ObjectModel;
namespace Integration.Microsoft365.Events;

/// <summary>
/// Sync and Remove act on one UserIdentity, while ReplaceAll acts on the whole UserIdentities set.
/// </summary>
public enum ProcessRequestCommand
{
    Sync,
    Remove,
    ReplaceAll
}

/// <summary>
/// From is used only by Sync and ReplaceAll as the start of the event window.
/// </summary>
public class ProcessRequests
{
    public DateTimeOffset From { get; init; }
    public ProcessRequestCommand Command { get; init; }
    public UserIdentity? UserIdentity { get; init; }
    public ISet<UserIdentity>? UserIdentities { get; init; }
}

public sealed class Microsoft365EventsStorage : IMicrosoft365EventsStorage, IDisposable
{
    /// <summary>
    /// Caps concurrent SyncEventsToQuartz calls across all users. Remove requests are not counted
    /// against it.
    /// </summary>
    private const int MaxParallelSyncRequests = 10;
    private readonly ActionBlock<ProcessRequests> _splitterBlock;
    private readonly IMicrosoft365DirectoryReader _directoryReader;
    private readonly TaskScheduler _taskScheduler;
    private readonly IScheduler _scheduler;
    private readonly ILogger<Microsoft365EventsStorage> _logger;
    /// <summary>
    /// Quartz group for every job here. The job name is the user's UPN, so each user has at most
    /// one job.
    /// </summary>
    private const string Group = "Microsoft365EventsStorage";


    private readonly SemaphoreSlim _graphSemaphore = new(MaxParallelSyncRequests);
    /// <summary>
    /// Keyed by the lowercased UPN. Entries are added and removed while the splitter handles a
    /// request, and are cleared by Dispose.
    /// </summary>
    private readonly Dictionary<string, ActionBlock<ProcessRequests>> _processingBlocks = new();

    public Microsoft365EventsStorage
    (
        IScheduler scheduler,
        IMicrosoft365DirectoryReader directoryReader,
        TaskScheduler taskScheduler,
        ILogger<Microsoft365EventsStorage> logger
    )
    {
        _logger = logger;
        _taskScheduler = taskScheduler;
        _directoryReader = directoryReader;
        _scheduler = scheduler;
        // With default options the splitter handles one request at a time. A ReplaceAll therefore
        // finishes awaiting its removals before the next request is routed.
        _splitterBlock = new ActionBlock<ProcessRequests>(async request =>
        {
            if (request.Command == ProcessRequestCommand.ReplaceAll)
            {
                await ReplaceAll(request).ConfigureAwait(false);
            }
            else
            {
                ProcessCommand(request);
            }
        }, new ExecutionDataflowBlockOptions
        {
            TaskScheduler = taskScheduler,
        });
    }

    private async Task ReplaceAll(ProcessRequests request)
    {
        var tasks = new List<Task>();
        if (request.UserIdentities == null)
        {
            throw new ArgumentNullException(nameof(request.UserIdentities));
        }

        // A snapshot via ToArray is needed because entries are removed inside the loop. For
        // example, with blocks for a and b and a new set {b, c}: a gets a Remove and is dropped, b
        // is kept, and c is created later by ProcessCommand.
        foreach (var block in _processingBlocks.ToArray().Where(block => !request.UserIdentities.Select(x => x.Upn).Contains(block.Key)))
        {
            var actionBlock = block.Value;
            // Remove is posted before Complete so it is still processed. Awaiting Completion makes
            // sure the job deletions finish before the resync starts.
            actionBlock.Post(new ProcessRequests
            {
                Command = ProcessRequestCommand.Remove,
                UserIdentity = new UserIdentity(block.Key)
            });
            
            actionBlock.Complete();
            tasks.Add(actionBlock.Completion);
            _processingBlocks.Remove(block.Key);
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);

        // Every user in the set is resynced, including users whose blocks already existed.
        foreach (var userIdentity in request.UserIdentities)
        {
            ProcessCommand(new ProcessRequests
            {
                Command = ProcessRequestCommand.Sync,
                UserIdentity = userIdentity,
                From = request.From,
            });
        }
    }

    private void ProcessCommand(ProcessRequests request)
    {
        if (request.UserIdentity == null)
        {
            throw new ArgumentNullException(nameof(request.UserIdentity));
        }

        if (request.UserIdentity.Upn == null)
        {
            throw new ArgumentNullException(nameof(request.UserIdentity.Upn));
        }

        // First request for a UPN creates its block. A per-user block processes one request at a
        // time, so its syncs and removes never overlap.
        if (!_processingBlocks.TryGetValue(request.UserIdentity.Upn, out var block))
        {
            block = _processingBlocks[request.UserIdentity.Upn] = new ActionBlock<ProcessRequests>
            (
                 async req =>
                {
                    try
                    {
                        switch (req.Command)
                        {
                            case ProcessRequestCommand.Sync:
                                {
                                    // The slot is taken inside the user's block, so a user waiting
                                    // for a slot also holds up that user's later requests.
                                    await _graphSemaphore.WaitAsync().ConfigureAwait(false);
                                    try
                                    {
                                        await SyncEventsToQuartz(req).ConfigureAwait(false);
                                    }
                                    finally
                                    {
                                        _ = _graphSemaphore.Release();
                                    }

                                    break;
                                }
                            case ProcessRequestCommand.Remove:
                                {
                                    await RemoveCalendarsFromQuartz(req).ConfigureAwait(false);
                                    break;
                                }
                        }

                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged and swallowed so the block keeps accepting
                        // requests. The UPN logged comes from the request that created the block,
                        // which is the same as the block's key.
                        _logger.LogError("Error sync calendars for {Upn} commad {Command}: {Message}", request.UserIdentity.Upn, req.Command, e.Message);
                    }
                },
                     new ExecutionDataflowBlockOptions
                     {
                         TaskScheduler = _taskScheduler
                     }
            );
        }
        block.Post(request);
    }


    private async Task RemoveCalendarsFromQuartz(ProcessRequests request)
    {
        if (request?.UserIdentity?.Upn != null)
        {
            await _scheduler.DeleteJob
            (
                new JobKey(request.UserIdentity.Upn, Group)
            ).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Requests without an Id return early, including removals built from a UPN alone and
    /// identities created by CleanEvents callers without an Id.
    /// </summary>
    private async Task SyncEventsToQuartz(ProcessRequests request)
    {
        var triggers = new List<ITrigger>();
        var userId = request.UserIdentity?.Id;
        var upn = request.UserIdentity?.Upn;

        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(upn))
        {
            return;
        }

        var user = await _directoryReader.GetUserAsync(userId, CancellationToken.None)
            .ConfigureAwait(false);

        if (user is null)
        {
            return;
        }

        var jobKey = new JobKey(upn, Group);

        if (request.UserIdentity?.Upn != null)
        {
            // The old job and all its triggers are deleted first. If no usable events come back,
            // the user is left with no job.
            await _scheduler.DeleteJob(jobKey).ConfigureAwait(false);
        }

        // Job-level data holds only the UPN. Everything else the job needs travels on each
        // trigger.
        IJobDetail? job = JobBuilder.Create<Microsoft365ChangeProfileJob>()
            .WithIdentity(jobKey)
            .UsingJobData(Microsoft365ChangeProfileJob.UPN, upn)
                .Build();

        // Window is From to From plus two days. For example, with From set to now minus one hour,
        // events starting up to about 47 hours ahead are read.
        await _directoryReader.GetEventsAsync(userId, request.From, request.From.AddDays(2), myEvent =>
        {
            if (myEvent.IsCancelled == true)
            {
                return;
            }

            // Events without ShowAs, or whose start or end can't be parsed, are skipped. Times
            // without an offset are taken as UTC.
            if (myEvent.ShowAs is not { } freeBusyStatus ||
                !DateTimeOffset.TryParse(myEvent.Start.DateTime, null, DateTimeStyles.AssumeUniversal, out var start) ||
                !DateTimeOffset.TryParse(myEvent.End.DateTime, null, DateTimeStyles.AssumeUniversal, out var end))
            {
                return;
            }

            // One trigger per event, firing at its start. SHOW_AS, END_TIME and the three user
            // identifiers feed Microsoft365ChangeProfileJob.Execute.
            var newTrigger = TriggerBuilder.Create()
                .UsingJobData(Microsoft365ChangeProfileJob.SHOW_AS, freeBusyStatus.ToString())
                .UsingJobData(Microsoft365ChangeProfileJob.END_TIME, end.ToString())
                .UsingJobData(Microsoft365ChangeProfileJob.SUBJECT, myEvent.Subject)
                .UsingJobData(Microsoft365ChangeProfileJob.Microsoft365EventId, myEvent.Id)
                .UsingJobData(Microsoft365ChangeProfileJob.UserId, user.Id)
                .UsingJobData(Microsoft365ChangeProfileJob.UserPrincipalName, user.UserPrincipalName)
                .UsingJobData(Microsoft365ChangeProfileJob.UserMail, user.Mail)
                .StartAt(start)
                .Build();
            triggers.Add(newTrigger);
        }, CancellationToken.None).ConfigureAwait(false);

        if (triggers.Any())
        {
            _logger.LogTrace("Scheduled for presence change {Count} jobs for {Upn}", triggers.Count, upn);
            // replace: true overwrites any job with the same key that appeared after the delete
            // above.
            await _scheduler
                .ScheduleJob
                (
                    job,
                    new ReadOnlyCollection<ITrigger>(triggers),
                    replace: true,
                    CancellationToken.None
                ).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Public entry points only enqueue a request and return before any work is done.
    /// </summary>
    public void CleanEvents(UserIdentity userIdentity)
    {
        _splitterBlock.Post(new ProcessRequests
        {
            Command = ProcessRequestCommand.Remove,
            UserIdentity = userIdentity
        });
    }

    public void SyncEvents(UserIdentity userIdentity, DateTimeOffset from)
    {
        _splitterBlock.Post(new ProcessRequests
        {
            Command = ProcessRequestCommand.Sync,
            UserIdentity = userIdentity,
            From = from,
        });
    }

    /// <summary>
    /// Dictionary keys become the UPNs (lowercased by UserIdentity) and the directory user Id
    /// becomes Id, so every identity can be synced.
    /// </summary>
    public void ReplaceEvents(IDictionary<string, AzureDirectoryUser> usersToSynchronize, DateTimeOffset from)
    {
        _splitterBlock.Post(new ProcessRequests
        {
            UserIdentities = new HashSet<UserIdentity>(usersToSynchronize.Select(x => new UserIdentity(x.Key, x.Value.Id))),
            Command = ProcessRequestCommand.ReplaceAll,
            From = from,
        });
    }

    /// <summary>
    /// Per-user blocks are dropped from the dictionary without being completed. After the splitter
    /// completes, further Post calls return false and those requests are dropped.
    /// </summary>
    public void Dispose()
    {
        _splitterBlock.Complete();
        _ = _splitterBlock.Completion.ContinueWith(_ => RemoveAllActionFromDictionary(), TaskScheduler.Default);
    }

    private void RemoveAllActionFromDictionary()
    {
        foreach (var key in _processingBlocks.Select(x => x.Key).ToList())
        {
            _processingBlocks.Remove(key);
        }
    }
}

public class UserIdentity
{
    /// <summary>
    /// UPN is lowercased so dictionary keys and Quartz job names match whatever case the caller
    /// used.
    /// </summary>
    public UserIdentity(string upn, string? id = null)
    {
        Upn = upn.ToLowerInvariant();
        Id = id;
    }

    public string Upn { get; }
    public string? Id { get; }
}
