/*
 * Keeps one EWS streaming connection for a group of mailboxes, with the first address as anchor,
 * and calls each user's Sync whenever their calendar folder reports a modification. A subscription
 * id maps to that user's sync object, and every handler shares this map under one lock. A durable
 * Quartz job keyed by the anchor mailbox does the actual reconnecting: it first runs 5 seconds
 * after construction, again 5 seconds after a disconnect, and 80 seconds after a subscription
 * error, which first drops every subscription. Each reconnect subscribes only the users who lack a
 * subscription, opens the connection and then syncs everyone. Complete cancels the shared token
 * before tearing anything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using GenericUtilsNet;
using LoggerNet;
using Quartz;
using Quartz.Impl.Matchers;

namespace Integration.Exchange.Calendar
{
    internal partial class UserFreeBusyStatusNotifier
    {
        /// <summary>
        /// Passed to the streaming connection as its lifetime in minutes; the server drops the
        /// connection when it ends, which raises OnDisconnect.
        /// </summary>
        private const int LIFETIME_MIN = 30;
        private const int DEFAULT_RECONNECT_TIMEOUT_SEC = 5;
        /// <summary>
        /// This is a fixed delay used after a subscription error, not a cap that backoff grows
        /// toward.
        /// </summary>
        private const int MAX_RECONNECT_TIMEOUT_SEC = 80;

        private readonly StreamingSubscriptionConnection _connection;
        private int _reconnectTime;
        private readonly IList<IUserCalendarSync> _userCalendarSync;
        /// <summary>
        /// Maps a subscription id to its user. A user with no entry here is subscribed again on the
        /// next reconnect.
        /// </summary>
        private readonly Dictionary<string, IUserCalendarSync> _subscriptionToCalendar;
        private readonly ExchangeService _service;
        private readonly IScheduler _scheduler;
        private readonly string _anchorMailbox;
        private readonly JobKey _reconnectJobKey;
        private readonly TriggerKey _reconnectTriggerKey;
        private readonly CancellationTokenSource _tokenSource;
        /// <summary>
        /// Serialises Reconnect, the connection event handlers and the teardown in Complete, since
        /// all of them touch the connection and the map.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Action _groupDestroyed;

        public UserFreeBusyStatusNotifier(IScheduler scheduler, IExchangeCredentials credentials, string[] emails, Action groupDestroyed, CancellationToken token)
        {
            if (emails.Length == 0)
            {
                throw new Exception("At least one email should be specified");
            }
            _groupDestroyed = groupDestroyed;
            _subscriptionToCalendar = new Dictionary<string, IUserCalendarSync>();
            // A linked source, so either the caller's token or Complete's Cancel stops subscribing
            // and event handling.
            _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            _scheduler = scheduler;
            _anchorMailbox = emails[0];
            _reconnectJobKey = new JobKey("ReconnectJob", _anchorMailbox);
            _reconnectTriggerKey = new TriggerKey("ReconnectTrigger", _anchorMailbox);
            _service = new ExchangeService(credentials.Version) {
                Credentials = credentials.Credentials,
                UseDefaultCredentials = false
            };

            // With several mailboxes, requests carry the anchor mailbox and ask for server
            // affinity, so the subscriptions for all users can share one connection.
            if (emails.Length > 1)
            {
                _service.HttpHeaders.Add("X-PreferServerAffinity", bool.TrueString);
                _service.HttpHeaders.Add("X-AnchorMailbox", _anchorMailbox);
            }

            // An empty ServerURL leaves Url null, and ReconnectAsync then resolves it by
            // autodiscover.
            if (!string.IsNullOrEmpty(credentials.ServerURL))
            {
                _service.Url = new Uri(credentials.ServerURL);
            }

            _connection = new StreamingSubscriptionConnection(_service, LIFETIME_MIN);
            _connection.OnNotificationEvent += OnEvent;
            _connection.OnSubscriptionError += OnSubscriptionError;
            _connection.OnDisconnect += OnDisconnect;
            _userCalendarSync = emails.Select(email => new UserCalendarSync(scheduler, credentials, email, _tokenSource.Token)).ToList<IUserCalendarSync>();
            AddReconnectJob();
            // Nothing is subscribed here. The first subscription happens when the reconnect job
            // fires about 5 seconds later.
            ScheduleReconnectJob(DEFAULT_RECONNECT_TIMEOUT_SEC).Wait(token);
            Log.Debug("Created user free/busy notifier for anchor mailbox {0}", _anchorMailbox);
        }

        private void AddReconnectJob()
        {
            IJobDetail reconnectJob = JobBuilder.Create<ReconnectTimerJob>()
                .WithIdentity(_reconnectJobKey)
                .StoreDurably(true)
                .Build();
            // The job gets this instance through its data map. Because replace is false, a second
            // job with the same anchor mailbox key fails when it is added.
            reconnectJob.JobDataMap[ReconnectTimerJob.CALLER] = this;
            _scheduler.AddJob(reconnectJob, false).Wait();
        }

        /// <summary>
        /// A blocking entry point that holds the lock, so a reconnect never overlaps an event
        /// handler or Complete.
        /// </summary>
        public void Reconnect()
        {
            lock (_sync)
            {
                ReconnectAsync().Wait();
            }
        }

        public async Task ReconnectAsync()
        {
            if (_tokenSource.IsCancellationRequested)
            {
                return;
            }

            try
            {
                if(_service.Url == null)
                {
                    _service.AutodiscoverUrl(_anchorMailbox, IsHttpsRedirection);
                }

                Log.Debug("Subscribe clients to notifications for anchor mailbox {0}", _anchorMailbox);
                // Only users without a subscription are picked. After a plain disconnect the
                // existing ones are kept; after a subscription error the map is empty, so all
                // users are subscribed again. ToList takes a snapshot because the map changes
                // inside the loop.
                foreach (IUserCalendarSync user in _userCalendarSync.Where(x => !_subscriptionToCalendar.ContainsValue(x)).ToList())
                {
                    // Impersonation is set before each subscribe call, so the subscription is made
                    // for that user's calendar.
                    _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, user.Email);

                    StreamingSubscription subscription = await _service.SubscribeToStreamingNotifications(new[] { new FolderId(WellKnownFolderName.Calendar) }, EventType.Modified)
                        .WithCancellation(_tokenSource.Token).ConfigureAwait(false);

                    _subscriptionToCalendar[subscription.Id] = user;
                    _connection.AddSubscription(subscription);
                    Log.Debug("Succesfully subscribed {0}", user.Email);
                    // Returning here also skips opening the connection and the final sync of all
                    // users.
                    if (_tokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                }

                // Impersonation goes back to the anchor mailbox before opening, because the shared
                // connection is opened under the anchor.
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, _anchorMailbox);
                _connection.Open();
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (AggregateException e)
            {
                // Handle rethrows an AggregateException holding every inner exception for which
                // HandleException returned false.
                e.Handle(HandleException);
            }
            catch(Exception e)
            {
                HandleException(e);
            }

            // Every user is resynced after each attempt, even a failed one, because notifications
            // could have been missed while the connection was down.
            foreach (IUserCalendarSync sync in _userCalendarSync)
            {
                sync.Sync();
            }
        }

        /// <summary>
        /// Autodiscover redirection callback: it accepts only absolute https URLs.
        /// </summary>
        private static bool IsHttpsRedirection(string redirectionUrl)
        {
            return Uri.TryCreate(redirectionUrl, UriKind.Absolute, out Uri uri)
                && uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Creates the one-shot trigger the first time and replaces it afterwards, so only one
        /// pending reconnect exists per anchor mailbox. Errors are logged and not rethrown, so the
        /// event handlers that call this cannot fail.
        /// </summary>
        private async Task ScheduleReconnectJob(int reconnectTime)
        {
            try
            {
                Log.Debug("Schedule reconnect for {0}", _reconnectTriggerKey);
                _reconnectTime = reconnectTime;
                ITrigger newTrigger = CreateTrigger(_reconnectTime);
                if (await _scheduler.GetTrigger(_reconnectTriggerKey).ConfigureAwait(false) == null)
                {
                    await _scheduler.ScheduleJob(newTrigger).ConfigureAwait(false);
                }
                else
                {
                    await _scheduler.RescheduleJob(_reconnectTriggerKey, newTrigger).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        private ITrigger CreateTrigger(int reconnectTime)
        {
            return TriggerBuilder.Create()
                .StartAt(DateTimeOffset.UtcNow + TimeSpan.FromSeconds(reconnectTime))
                .WithIdentity(_reconnectTriggerKey)
                .ForJob(_reconnectJobKey)
                .Build();
        }

        private void OnEvent(object sender, NotificationEventArgs args)
        {
            lock (_sync)
            {
                if (_tokenSource.IsCancellationRequested)
                {
                    return;
                }
                // Ids not in the map, such as those left after RemoveSubscriptions, are ignored.
                if (_subscriptionToCalendar.TryGetValue(args.Subscription.Id, out IUserCalendarSync userCalendarSync))
                {
                    userCalendarSync.Sync();
                }
            }
        }

        private void OnDisconnect(object sender, SubscriptionErrorEventArgs args)
        {
            lock (_sync)
            {
                if (_tokenSource.IsCancellationRequested)
                {
                    return;
                }
                // Subscriptions survive a disconnect, so the next reconnect only reopens the
                // connection and resyncs.
                ScheduleReconnectJob(DEFAULT_RECONNECT_TIMEOUT_SEC).Wait();
            }
        }

        private void OnSubscriptionError(object sender, SubscriptionErrorEventArgs args)
        {
            lock (_sync)
            {
                if (_tokenSource.IsCancellationRequested)
                {
                    return;
                }
                // Every subscription is dropped, not just the failing one, so the reconnect 80
                // seconds later subscribes the whole group afresh.
                RemoveSubscriptions().Wait();
                ScheduleReconnectJob(MAX_RECONNECT_TIMEOUT_SEC).Wait();
            }
        }

        private async Task RemoveSubscriptions()
        {
            if (_connection.IsOpen)
            {
                _connection.Close();
            }

            try
            {
                // Unsubscribe failures are swallowed, because the subscriptions are removed
                // locally in any case.
                await Task.WhenAll(_connection.CurrentSubscriptions.Select(x => x.Unsubscribe()));
            }
            catch { }

            // ToList is needed because RemoveSubscription changes CurrentSubscriptions while it is
            // being enumerated.
            foreach (StreamingSubscription subscription in _connection.CurrentSubscriptions.ToList())
            {
                _connection.RemoveSubscription(subscription);
            }

            _subscriptionToCalendar.Clear();
        }

        public async Task Complete()
        {
            // Cancelling first makes handlers and any reconnect in progress return early before
            // the teardown below.
            _tokenSource.Cancel();
            await Task.WhenAll(_userCalendarSync.Select(x=>x.Complete())).ConfigureAwait(false);  
            lock (_sync)
            {
                _scheduler.DeleteJob(_reconnectJobKey).Wait();
                RemoveSubscriptions().Wait();
                _tokenSource.Dispose();
            }
            Log.Debug("Completed user free/busy notifier for anchor mailbox {0}", _anchorMailbox);
        }
    }
}
