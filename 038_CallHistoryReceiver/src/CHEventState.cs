/*
 * Numbers the kinds of call event in groups: basic call states from 1, routing and target steps
 * from 50, QM_ entries from 100, and Invalid at 1000.
 */
namespace CallHistoryReceiver
{
	public class CHEventState
	{
		public enum State
		{
			Connecting = 1,
			Established = 2,
			PartyAdded = 3,
			PartyRemoved = 4,
			PartyChanged = 5,
			Disconnected = 6,
			NoAnswer = 7,
			DestBusy = 8,
			NotAvailable = 9,
			DNInfo = 10,

			IncomingCall = 50,
			TargetAdded = 51,
			TargetForwarded = 52,
			TargetFailed = 53,
			RouteAdded = 54,
			RouteConnected = 55,
			RouteFailed = 56,
			Deflected = 57,
			AttnTransfReq = 58,
			Recording = 59,

			QM_Assoc = 100,
			QM_Polling = 101,
			// Segment records: 201 opens a segment, 202 updates it (a segment record's log line
			// reads NEW only for 201).
			KeepAliveReq = 201,
			KeepAliveRes = 202,
			Invalid = 1000
		}
	}
}
