/*
 * Declares the contracts for building call flows from call history events. A parser collects
 * events, merges one call into another and processes flows, optionally saving them to the
 * database. It also turns the finished lists into recordings and updates or discards quality
 * records by history id. It exposes the phone system and database access it works with.
 */
using CallHistoryReceiver.Metadata;
using Npgsql.Access;
using SOLLAVEX.Configuration;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CallHistoryReceiver {
    internal interface IJoinedProperty {

        List<JoinedCall> _joined { get; set; }
    }

    public interface ICallFlowParser {
        string _BillingCode { get; set; }
        IPhoneSystem _PhSys { get; set; }
        IDBAccess DB { get; }

        void AddEvents(IList<ICHEvent> ev_list);
        void InitVarsFromOM();
        void MergeCalls(string receptor, string donor);
        Task ProcessFlows(bool saveToDb);
        /// <summary>
        /// Takes every kind of finished item in one call and returns a list of recordings.
        /// </summary>
        Task<List<Recording>> ProcessData(List<Metadata.Call> callListFinished, List<CDR> cdrListFinished, List<Recording> recListFinished,
            List<PartyChanged> partyChangedListFinished, List<AttendedTransfer> attendedTransferListFinished, List<Recording> unboundRecListFinished, List<Pickup> pickupListFinished);
        void UpdateQualityRecord(string historyId);
        void DiscardQualityRecord(string historyId);
    }

    /// <summary>
    /// None is first, so an unset ePartyType defaults to None.
    /// </summary>
    public enum ePartyType { None, Participant, Target, Route, BargeIn }
}
