/*
 * Defines the kinds of calendar sync request: per-user event sync, subscription renewal followed
 * by event sync, per-user clear, clear all, and sync all. Per-user kinds require a user id when
 * they are created.
 */
using System.Threading.Tasks.Dataflow;
using GenericUtilsNet;
using Google;
using Google.Apis.Calendar.v3;
using Integration.Google.Configuration;
using Integration.Google.Workspace.UserSync;
using Microsoft.Extensions.Logging;

using SOLLAVEX.Configuration;
using Extension = SOLLAVEX.Configuration.Extension;

namespace Integration.Google.Workspace.CalendarEvents;

internal abstract class SyncRequest
{
    /// <summary>
    /// The private constructor limits direct subclasses to the nested request types.
    /// </summary>
    private SyncRequest() { }

    public class SyncEvents : SyncRequest
    {
        /// <summary>
        /// This type is left unsealed, and its constructor is reachable only within the assembly or
        /// from subclasses.
        /// </summary>
        protected internal SyncEvents() : base() { }
        public required string UserId { get; init; }
    }

    public sealed class UpdateSubscriptionsAndSyncEvents : SyncRequest
    {
        public required string UserId { get; init; }
        /// <summary>
        /// This is how long the renewed subscriptions should last.
        /// </summary>
        public required TimeSpan SubscriptionDuration { get; init; }
    }

    public sealed class Clear : SyncRequest
    {
        public required string UserId { get; init; }
    }

    public sealed class ClearAll : SyncRequest
    {
    }

    public sealed class SyncAll : SyncRequest
    {
    }
}
