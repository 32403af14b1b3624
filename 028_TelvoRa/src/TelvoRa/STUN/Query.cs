/*
 * Runs one binding-request exchange with an address-discovery server as a polled state machine. A
 * caller sets the endpoints with Init, picks a test that fixes the change-request flags, and then
 * calls Process repeatedly. Each call moves the query from Init to Sent, resends on a schedule,
 * and ends in Replied, TimedOut or Failed. Replies arrive through the socket processor's receive
 * callback and are handed over under a shared lock. The reply's addresses and the round-trip time
 * are then recorded, OnUpdate fires and Waiter is signalled.
 */
using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using TelvoRa.Udp;

namespace TelvoRa.STUN
{
	public class Query
	{
		/// <summary>
		/// Compared with the request's Timestamp in ProcessWait, and also used as the wait after
		/// the final attempt.
		/// </summary>
		public TimeSpan mTimeOut = new TimeSpan (0, 0, 3);
		public int mMaxAttempts = 3;

		/// <summary>
		/// Static, so every subscriber hears updates from all Query instances.
		/// </summary>
		public static event UpdateEvent OnUpdate = delegate { };
		public delegate void UpdateEvent(Query q);

		private IPEndPoint mFrom;
		private IPEndPoint mServer;
		/// <summary>
		/// Starts as the server; a test may replace it with the alternate endpoint, and a reply
		/// replaces it with the reply's source address.
		/// </summary>
		private IPEndPoint mReplyFrom;
		private IPEndPoint mReplyTo;
		private bool mChangeIp;
		private bool mChangePort;
		private IPEndPoint mSeenAs;
		private IPEndPoint mOtherServerEndpoint;
		private IPEndPoint mRecvFrom;
		private TimeSpan mLastRTTime;

		private SocketProcessor mSktProc;
		private BindReq mReq;
		private BindResp mReply;
		private int mAttempt;
		private DateTime mNextSendTime;
		private QueryState mState;

		private readonly object mSync = new object ();
		/// <summary>
		/// Manual reset keeps it signalled after finishing until the next test resets it, so
		/// IsFinished can poll it without blocking.
		/// </summary>
		private readonly EventWaitHandle mFinished = new EventWaitHandle (false, EventResetMode.ManualReset);

#region Init
		public Query (SocketProcessor sp)
		{
			mSktProc = sp;
			// Every packet the processor receives passes through mSktProc_OnReceive for as long as
			// this object is subscribed.
			mSktProc.OnReceive += mSktProc_OnReceive;
		}

		public void Init (IPEndPoint from, IPEndPoint serv)
		{
			mFrom = from;
			mServer = serv;
			mReplyFrom = serv;
			mReplyTo = null;
		}

		public void ReachableTest ()
		{
			Test ( false, false, false );
		}

		public void FullConeTest ()
		{
			// The flags are change-ip, change-port, and whether to expect replies from the
			// alternate endpoint that an earlier reply reported.
			Test ( true, true, true );
		}

		public void RestrictedConeTest ()
		{
			Test ( false, true, true );
		}

		public void PortRestrictedConeTest ()
		{
			Test ( false, true, false );
		}
#endregion

#region Actions
		/// <summary>
		/// Each call performs at most one stage, so a caller loops until IsFinished.
		/// </summary>
		public void Process ()
		{
			switch ( mState )
			{
			case QueryState.Init:
				Send ();
				break;

			case QueryState.Sent:
				ProcessWait ();
				break;

			case QueryState.Replied:
				ProcessReply ();
				break;

			case QueryState.TimedOut:
				ProcessTimeOut ();
				break;
			}
		}

		public bool IsFailed { get { return Failed ( this ); } }
		public bool IsFinished { get { return mFinished.WaitOne ( 0 ); } }
		/// <summary>
		/// True only when an alternate endpoint is known and its address differs from the server's;
		/// a different port alone gives false.
		/// </summary>
		public bool TwoAddresses { get { IPEndPoint other = OtherServerEndpoint; if ( other == null ) return false; IPAddress p = Server.Address; IPAddress o = other.Address; return !p.Equals ( o ); } }
#endregion

#region Properties
		public IPEndPoint From { get { return mFrom; } }
		public IPEndPoint Server { get { return mServer; } }
		public IPEndPoint ReplyFrom { get { return mReplyFrom; } }
		public IPEndPoint ReplyTo { get { return mReplyTo; } }
		public IPEndPoint SeenAs { get { return mSeenAs; } }
		public IPEndPoint OtherServerEndpoint { get { return mOtherServerEndpoint; } }
		public IPEndPoint RecvFrom { get { return mRecvFrom; } }
		public QueryState State { get { return mState; } }
		public TimeSpan RTT { get { return mLastRTTime; } }
		public WaitHandle Waiter { get { return mFinished; } }
		public int Attempt { get { return mAttempt; } }

		public string RequestType
		{
			get
			{
				if ( mChangeIp )
				{
					if ( mChangePort )
						return "Ch:I+P";
					else
						return "Ch:I";
				}
				else
				{
					if ( mChangePort )
						return "Ch:P";
					else
						return "Ch:None";
				}
			}
		}
#endregion

#region Implementation
		private void Send ()
		{
			if ( mState == QueryState.Init )
			{
				mReq = new BindReq ();
				mReply = null;
				mReq.mMsg.ChangeRequest = new ChangeReqAttr ( mChangeIp, mChangePort );
				mReq.SetRemoteEndpoint ( Server );
				mNextSendTime = DateTime.Now + new TimeSpan ( 500 * TimeSpan.TicksPerMillisecond );
				mAttempt = 0;
			}
			else
			{
				// Resends stop once mMaxAttempts sends have gone out, after which ProcessWait only
				// waits for the timeout.
				if ( mAttempt >= mMaxAttempts )
					return;
			}

			mAttempt ++;

			// With the defaults, sends go out at about 0 s, 1 s and 2 s, and the last one sets the
			// next send time 3 s (mTimeOut) later.
			if ( mAttempt < mMaxAttempts )
				mNextSendTime = DateTime.Now + new TimeSpan ( TimeSpan.TicksPerSecond );
			else
				mNextSendTime = DateTime.Now + mTimeOut;

			mState = QueryState.Sent;
			try
			{
				mSktProc.Send ( From, mReq );
			}
			catch ( SocketException )
			{
				// A send error ends the query at once; Process has no case for Failed, so later
				// calls do nothing.
				mState = QueryState.Failed;
				mSktProc.OnReceive -= mSktProc_OnReceive;
				mFinished.Set ();
			}

			OnUpdate?.Invoke ( this );
		}
#endregion

#region Process stages
		private void ProcessWait ()
		{
			lock ( mSync )
			{
				// A reply stored by the receive callback wins over the timeout check on the same
				// pass.
				if ( mReply != null )
				{
					mState = QueryState.Replied;
					return;
				}

				if ( DateTime.Now - mReq.Timestamp > mTimeOut )
				{
					mState = QueryState.TimedOut;
					return;
				}

				if ( DateTime.Now > mNextSendTime )
				{
					Send ();
				}
			}
		}

		private void ProcessReply ()
		{
			// The reply's source, mapped and changed address attributes may be absent, which
			// leaves those endpoints null.
			mRecvFrom = mReply.GetRemoteEndpoint () as IPEndPoint;
			mReplyTo = mReply.GetLocalEndpoint () as IPEndPoint;
			STUN_msg m = mReply.mMsg;
			mReplyFrom = m.SourceAddress?.EndPoint;
			mSeenAs = m.MappedAddress?.EndPoint;
			mOtherServerEndpoint = m.ChangedAddress?.EndPoint;
			mLastRTTime = mReply.Timestamp - mReq.Timestamp;
			mSktProc.OnReceive -= mSktProc_OnReceive;

			OnUpdate?.Invoke ( this );
			mFinished.Set ();
		}

		private void ProcessTimeOut ()
		{
			// On timeout, RTT holds the time elapsed so far rather than a round trip.
			mLastRTTime = DateTime.Now - mReq.Timestamp;
			mSktProc.OnReceive -= mSktProc_OnReceive;

			OnUpdate?.Invoke ( this );
			mFinished.Set ();
		}
#endregion

#region utils
		/// <summary>
		/// Taking mSync makes the hand-off atomic with ProcessWait; a packet is claimed only if it
		/// is a binding response carrying this request's transaction ID.
		/// </summary>
		private void mSktProc_OnReceive ( INetPacket pkt, ref bool taken )
		{
			lock ( mSync )
			{
				if ( mReq == null )
					return;
				if ( pkt is not BindResp rep )
					return;
				if ( rep.mMsg.TransactID != mReq.mMsg.TransactID )
					return;
				taken = true;
				mReply = rep;
			}
		}

		private void Test ( bool change_ip, bool change_port, bool set_reply_from )
		{
			mAttempt = 0;
			mState = QueryState.Init;
			mNextSendTime = DateTime.Now;
			mChangeIp = change_ip;
			mChangePort = change_port;
			// The alternate endpoint stays null until a processed reply supplies one.
			if ( set_reply_from )
				mReplyFrom = OtherServerEndpoint;
			mSktProc.OnReceive -= mSktProc_OnReceive;
			mSktProc.OnReceive += mSktProc_OnReceive;
			mFinished.Reset ();
		}

		private static void Process ( Query q )
		{
			q.Process ();
		}

		private static bool Finished ( Query q )
		{
			return q.IsFinished;
		}

		private static bool Failed ( Query q )
		{
			return q.mState == QueryState.TimedOut || q.mState == QueryState.Failed;
		}

		private static bool IsNotReplied ( Query q )
		{
			// True while the query is unfinished, and also when it finished by timeout or failure.
			return !q.IsFinished || q.mState != QueryState.Replied;
		}
#endregion
	}

	public enum QueryState
	{
		Init,
		Sent,
		Replied,
		TimedOut,
		Failed
	}
}
