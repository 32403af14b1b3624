/*
 * Defines the active-call view models and CallInformation, which turns one call's latest state
 * snapshot into a CallInfo. Without a snapshot it falls back to the phone system's participant
 * list, and without participants to placeholder text. The result is cached until a new snapshot is
 * set. The getter and the snapshot setter share one lock, so a reader never sees a cached value
 * built from an older snapshot than the current one.
 */
using System.Collections.Concurrent;
using ConfigurationManagementModel.Extensions;
using SOLLAVEX.Configuration;
using static SOLLAVEX.Configuration.OMCallCollector;
using XAPI.Models;

namespace XAPI.Services.PhoneSystemListener
{
    public class ActiveCallsList : ListVm<CallInfo>
    {
        public DateTimeOffset Now { get; set; }
    }

    public struct CallInfo
    {
        public int Id { get; set; }
        public string? Caller { get; set; }
        public string? Callee { get; set; }
        public string? Status { get; set; }
        public DateTimeOffset LastChangeStatus { get; set; }
        public DateTimeOffset? EstablishedAt { get; set; }
    }

    
    internal class CallInformation
    {
        private readonly IPhoneSystem phoneSystem;
        private readonly object _sync;

        public CallInformation(IPhoneSystem phoneSystem)
        {
            this.phoneSystem = phoneSystem;
            this._sync = new object();
        }

        /// <summary>
        /// Used only on the fallback paths; a snapshot supplies its own ID.
        /// </summary>
        internal int Id;

        private CallInfo? json_;
        public CallInfo Json
        {
            get
            {
                lock (_sync)
                {
                    // Built on the first read after each new snapshot, then served from the cache.
                    return json_ ?? (json_ = ToJson()).Value;
                }
            }
        }

        private CallStateSnapshot? snapshot_;
        public CallStateSnapshot CallSnapshot
        {
            set
            {
                lock (_sync)
                {
                    // Clearing the cache makes the next read rebuild from this snapshot.
                    json_ = default;
                    snapshot_ = value;
                }
            }
        }

        /// <summary>
        /// A ring group shows its number with the owner caller id; voicemail access shows whose
        /// voicemail it is, or the menu; anything else, including a null state, shows the number
        /// alone, and a null connection yields null.
        /// </summary>
        private static string FormatParticipantString(ActiveConnection ac, CallStateSnapshot.ConnectionState? p)
        {
            switch (p?.OwnerType)
            {
                case DnType.RingGroup:
                    return ac?.DN?.Stringify() + " (" + p.OwnerCallerId + ")";

                case DnType.VoicemailAccess:
#pragma warning disable S3358
                    return ac?.OnBehalfOf != null ? "VoiceMail of " + ac.OnBehalfOf.Stringify() : "Voicemail Menu";
#pragma warning restore S3358
            }

            return ac?.DN?.Stringify();
        }

        private CallInfo ToJson()
        {
            if (snapshot_ != null)
            {
                var caller = FormatParticipantString(snapshot_.Owner.ac, snapshot_.GetConnectionState(snapshot_.Owner.ac));

                // The peer is the first party in conversation, else the first being routed to;
                // with neither, the callee is the snapshot's destination text.
                var peer = snapshot_.TalkTo.Count > 0
                    ? snapshot_.TalkTo[0].ac
                    : (snapshot_.RoutingTo.Count > 0 ? snapshot_.RoutingTo[0].ac : null);

                var callee = peer != null
                    ? FormatParticipantString(peer, snapshot_.GetConnectionState(peer))
                    : snapshot_.Destination;

                // Answered time first, then start time, else null.
                var establishedAt = snapshot_.AnsweredAt != null
                    ? new DateTimeOffset(snapshot_.AnsweredAt.Value)
                        : snapshot_.StartedAt != null
                            ? new DateTimeOffset(snapshot_.StartedAt.Value)
                            : default(DateTimeOffset?);

                // LastChangeStatus falls back to the current UTC time when the snapshot has
                // neither time.
                return new CallInfo()
                {
                    Id = snapshot_.ID,
                    Caller = caller,
                    Callee = callee,
                    Status = snapshot_.State.ToString(),
                    LastChangeStatus = new DateTimeOffset(snapshot_.AnsweredAt ?? snapshot_.StartedAt ?? DateTime.UtcNow),
                    EstablishedAt = establishedAt
                };
            }

            // Ordering by connection id makes the chosen first participant the same on every read.
            var activeConnection = phoneSystem.GetCallParticipants(Id).OrderBy(x => x.CallConnectionID).ToArray();
            if (activeConnection.Length > 0)
            {
                var ac = activeConnection.First();
                return new CallInfo()
                {
                    Id = Id,
                    Caller = ac.ExternalParty,
                    Callee = FormatParticipantString(ac, null),
                    Status = "Initiating",
                    LastChangeStatus = DateTime.UtcNow,
                    EstablishedAt = default
                };
            }

            // No snapshot and no participants leave only placeholder values.
            return new CallInfo()
            {
                Id = Id,
                Caller = "Is not determined",
                Callee = "Is not determined",
                Status = "Unknown",
                LastChangeStatus = DateTime.UtcNow,
                EstablishedAt = default
            };
        }
    }
}
