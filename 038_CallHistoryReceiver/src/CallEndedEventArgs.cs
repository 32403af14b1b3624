/*
 * Carries the details of a finished call to event handlers; each property can be set only inside
 * its assembly and read anywhere.
 */
using _BRIVOLIA.CallHistory;
using System;
namespace CallHistoryReceiver
{
	public class CallEndedEventArgs : EventArgs
	{
		public string CallId { get; internal set; }
		public CallType CallType { get; internal set; }
		public string DnOwner { get; internal set; }
		public DNType PartyDNType { get; internal set; }
		public string PartyCallerId { get; internal set; }
		public string PartyName { get; internal set; }
		public DateTime StartTime { get; internal set; }
		public DateTime EndTime { get; internal set; }
		/// <summary>
		/// Nullable, so it stays null when no established time is set.
		/// </summary>
		public DateTime? EstablishedTime { get; internal set; }
		public bool IsQueueOrRingGroupCall { get; internal set; }
		public bool IsPartOfMultipleCalls { get; internal set; }
		public override string ToString()
		{
			// The summary leaves out the call id, call type, established time and both flags.
			return $"NewMissedCallArgs: DnOwner={DnOwner}, PartyCallerId={PartyCallerId}, PartyName={PartyName}, StartTime={StartTime}, EndTime={EndTime}";
		}
	}
}
