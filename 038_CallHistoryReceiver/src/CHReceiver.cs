/*
 * Receives call-history packets from TCP peers on one background thread and batches finished calls
 * for the call-flow parser. Start reads the listen address and port from phone-system parameters,
 * subscribes to parameter changes and launches the worker. The change handlers only close the
 * listener and record a change time; the worker builds the new listener once more than a second
 * has passed. Each received packet is parsed into calls, CDRs, recordings, party changes,
 * transfers and pickups, merged into shared lists by identifier, and linked into call trees that
 * mark calls finished. The worker then hands finished calls and their related records to
 * ProcessData and removes them, always taking the list locks in the same order: calls, CDRs,
 * recordings, party changes, attended transfers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GenericUtilsNet;
using LoggerNet;
using _BRIVOLIA.Recordings;
using SOLLAVEX.Configuration;
using CallHistoryReceiver.Metadata;

namespace CallHistoryReceiver
{
	public class CHReceiver : ICHReceiver, IDisposable
	{
		/// <summary>
		/// Receives each batch of finished calls through ProcessData, and quality-record save or
		/// discard requests that come from parameter changes.
		/// </summary>
		private readonly ICallFlowParser _parser;
		/// <summary>
		/// Called once per packet in ParsePacket, so each packet is parsed by a new IPacketParser
		/// instance.
		/// </summary>
		private readonly Func<IPacketParser> _PacketParserFactory;
		/// <summary>
		/// Runs WorkerMethod as a background thread, so it does not keep the process alive on its
		/// own.
		/// </summary>
		private Thread _workThread;
		/// <summary>
		/// Manual-reset event set by Stop. The worker polls it with a zero timeout once per loop
		/// pass, so stopping can wait up to one select period of about 1 second.
		/// </summary>
		private EventWaitHandle _stopEvent;
		/// <summary>
		/// Incoming connection listener
		/// </summary>
		private Listener _listener;
		/// <summary>
		/// List of connected receivers
		/// </summary>
		private readonly List<Receiver> _recv_list;
		/// <summary>
		/// Defaults to loopback and is replaced only when CHR_LISTEN_IP parses as an address, at
		/// start or on a later change.
		/// </summary>
		private IPAddress _ip_addr;
		/// <summary>
		/// Port where _listener is listening for incoming connections. If zero- _listener should not be created and should get destroyed.
		/// </summary>
		private int _port;
		/// <summary>
		/// Management console interface instance
		/// </summary>
		private readonly IPhoneSystem _phoneSystem;
		/// <summary>
		/// Time of last change of connection listening params. Null means that parameters were not yet initialized or updated.
		/// </summary>
		private DateTime? _listen_params_changed_ts;
		/// <summary>
		/// Recieved calls
		/// </summary>
		private readonly List<Call> callList;

		/// <summary>
		/// Handles registering new CDRs. There can be multiple CDRs for 1 call
		/// </summary>
		private readonly List<CDR> cdrList;

		/// <summary>
		/// Used when reiceved CDRs are broken. Save them to check possible linked CDRs in the future.
		/// </summary>
		private readonly List<CDR> unfinishedCdrList;

		/// <summary>
		/// Calls recorded details
		/// </summary>
		private readonly List<Recording> recList;

		/// <summary>
		/// Unbound recorded details. It will be saved for further recordings
		/// </summary>
		private readonly List<Recording> unboundRecList;

		/// <summary>
		/// Calls party changed details
		/// </summary>
		private readonly List<PartyChanged> partyChangedList;

		/// <summary>
		/// Calls attended transfer details
		/// </summary>
		private readonly List<AttendedTransfer> attendedTransferList;

		/// <summary>
		/// Pickup events received
		/// </summary>
		private readonly List<Pickup> pickupList;

		/// <summary>
		/// parser - implementation of ICallFlowParser interface
		/// </summary>
		public CHReceiver(ICallFlowParser _parser, Func<IPacketParser> _PacketParserFactory, IPhoneSystem _phoneSystem)
		{
			this._parser = _parser;
			this._PacketParserFactory = _PacketParserFactory;
			this._phoneSystem = _phoneSystem;

            _recv_list = [];
            _ip_addr = IPAddress.Loopback;

            this.callList = [];
            this.cdrList = [];
            this.unfinishedCdrList = [];

            this.recList = [];
            this.unboundRecList = [];

            this.partyChangedList = [];
            this.attendedTransferList = [];
            this.pickupList = [];
        }

		/// <summary>
		/// Static, so subscribers hear ended calls from every instance. It is raised with a null
		/// sender.
		/// </summary>
		public static event EventHandler<CallEndedEventArgs> OnCallEnded;

        internal static void FireCallEndedEvent(CallEndedEventArgs args)
		{
			// A handler that throws is logged here and does not reach the caller. Any later
			// handlers in the invocation list are skipped for that raise.
			try
			{
                OnCallEnded?.Invoke(null, args);
            }
			catch (Exception e)
			{
				Log.Exception(e);
			}
		}

		public void Start()
		{
            // First time. Suppose phone system configuration was applied before service start
            _listen_params_changed_ts = DateTime.UtcNow;

            // Subscribe and listen for parameters changes
            string parameterValue = _phoneSystem.GetParameterValue("CHR_LISTEN_IP");
            // A missing or unparsable address keeps the loopback default.
            if (parameterValue != null)
            {
                IPAddress ipAddress = new(0L);
                if (IPAddress.TryParse(parameterValue, out ipAddress))
                {
                    _ip_addr = ipAddress;
                }
            }
            // A missing or unparsable port leaves _port at 0. The worker then creates no listener
            // until a valid port arrives through phsys_Upserted.
            parameterValue = _phoneSystem.GetParameterValue("CHR_LISTEN_PORT");
            if (parameterValue != null && int.TryParse(parameterValue, out var result))
            {
                _port = result;
            }

            if (_port != 0)
            {
                Log.Info("Got following listen params: " + new IPEndPoint(_ip_addr, _port).ToString());
            }
            else
            {
                Log.Error("** Can not get listening params from Configuration **");
            }
            try
            {

                // Inserted and Updated share one handler, since both deliver the current value of
                // a parameter.
                _phoneSystem.Inserted += phsys_Upserted;
                _phoneSystem.Updated += phsys_Upserted;
                _phoneSystem.Deleted += phsys_Deleted;
			}
			catch (Exception ex)
			{
				Log.Error("Exception caught on OM events subscription: {0}", ex.ToString());
            }
            // The stop event must exist before the worker starts, because the loop condition reads
            // it on the first pass.
            _stopEvent = new EventWaitHandle(initialState: false, EventResetMode.ManualReset);
            _workThread = new Thread(WorkerMethod)
            {
                IsBackground = true
            };
            _workThread.Start();
        }

        private void phsys_Upserted(object sender, NotificationEventArgs e)
		{
            // Only parameter entities are handled; any other entity or parameter name is ignored.
            if (e.EntityName == "PARAMETER" && e.ConfObject is Parameter para)
			{
				switch (para.Name)
				{
				// These two cases pass the raw parameter value to the call-flow parser without
				// parsing it here.
				case "CHR_HISTORY_ID_SAVE":
					_parser.UpdateQualityRecord(para.Value);
					break;
				case "CHR_HISTORY_ID_DUMP":
					_parser.DiscardQualityRecord(para.Value);
					break;
                case "CHR_LISTEN_IP":
                    {
                        IPAddress ipAddress = new(0L);
						// Nothing happens if the value does not parse or equals the current
						// address, so re-saving the same setting leaves the listener and
						// connections untouched.
						if (IPAddress.TryParse(para.Value, out ipAddress) && !_ip_addr.Equals(ipAddress))
						{
							// The old listener is unhooked before it is closed so that no further
							// accepts reach this object. The replacement is built by the worker,
							// not here.
							Listener oldListener = _listener;
							_listener = null;
							if (oldListener != null)
							{
								oldListener.OnAcceptedConnection -= _listener_OnAcceptedConnection;
								oldListener.Close();
							}
							Log.Info("Listening IP is changing from " + _ip_addr.ToString() + " to " + ipAddress.ToString());
							_ip_addr = ipAddress;
                            // This timestamp is what lets the worker rebuild the listener. For
                            // example, a change at 10.0 s yields a new listener on the first
                            // worker pass after 11.0 s.
                            _listen_params_changed_ts = DateTime.UtcNow;
						}
						break;
					}
				case "CHR_LISTEN_PORT":
				{
                    int newPort = 0;
					// Follows the same pattern as the address: an unchanged or unparsable port is
					// ignored. A new port of 0 closes the listener and leaves none, because the
					// worker only builds a listener for a nonzero port.
					if (int.TryParse(para.Value, out newPort) && newPort != _port)
					{
						Listener oldListener = _listener;
						_listener = null;
						if (oldListener != null)
						{
							oldListener.OnAcceptedConnection -= _listener_OnAcceptedConnection;
							oldListener.Close();
						}
						Log.Info("Listening port is changing from " + _port + " to " + newPort);
						_port = newPort;
                        _listen_params_changed_ts = DateTime.UtcNow;
                    }
					break;
				}
				}
			}
		}

		private void phsys_Deleted(object sender, NotificationEventArgs e)
		{
            if (e.EntityName == "PARAMETER" && e.ConfObject is Parameter para)
			{
				switch (para.Name)
				{
				// Deleting the address stops listening by setting the port to 0, while the address
				// value itself is kept. Like a change, this path calls Listener.Close, which shuts
				// down and disposes the socket.
				case "CHR_LISTEN_IP":
					if (_listener != null)
					{
						_listener.OnAcceptedConnection -= _listener_OnAcceptedConnection;
						_listener.Close();
						_listener = null;
					}
					_port = 0;
					Log.Info("Listening IP (" + _ip_addr.ToString() + ") is deleted from configuration. Stop listening");
					break;
				case "CHR_LISTEN_PORT":
				{
					int deletedPort = 0;
					if (int.TryParse(para.Value, out deletedPort) && deletedPort == _port)
					{
						if (_listener != null)
						{
							_listener.OnAcceptedConnection -= _listener_OnAcceptedConnection;
							_listener.Close();
							_listener = null;
						}
						Log.Info("Listening port (" + _port + ") is deleted from configuration. Stop listening");
						_port = 0;
					}
					break;
				}
				}
			}
		}

		/// <summary>
		/// Signals the worker and waits at most 3 seconds for its thread to end. The result of the
		/// wait is ignored.
		/// </summary>
		public void Stop()
		{
			_stopEvent.Set();
			_workThread.Join(3000);
		}

		/// <summary>
		/// Loops until the stop event is set. Each pass selects on the listener and all receivers
		/// for up to 1 second, then flushes finished calls to the parser. An exception in a pass is
		/// logged and the loop continues with the next pass.
		/// </summary>
		private void WorkerMethod()
		{
            Log.Info("Worker thread started");
            while (!_stopEvent.WaitOne(0))
            {
                try
                {
                    // Prepare all sockets for select
                    var fdSet = new FdSet();
                    // An existing listener is reused. A new one is built only when none exists,
                    // the port is nonzero and a change time is pending.
                    if (_listener != null)
                    {
                        fdSet.AddSocket(_listener);
                    }
                    else if (_port != 0 && _listen_params_changed_ts.HasValue)
                    {
                        var interval = DateTime.UtcNow - _listen_params_changed_ts.Value;
                        // Start also records a change time, so the first listener is created on
                        // the first pass more than 1 second after Start.
                        if (interval.TotalSeconds > 1)
                        {
                            Log.Info("Creating listener at " + _ip_addr.ToString() + ":" + _port);
                            _listener = new Listener(new IPEndPoint(_ip_addr, _port));
                            _listener.OnAcceptedConnection += _listener_OnAcceptedConnection;
                            fdSet.AddSocket(_listener);
                            // Clearing the timestamp means a listener later closed by a parameter
                            // change is rebuilt only after the handler records a new time.
                            _listen_params_changed_ts = null;
                        }
                    }
                    foreach (Receiver receiver in _recv_list)
                    {
                        fdSet.AddSocket(receiver);
                    }
                    // Wait 1 sec for incoming data available on one of the sockets from list
                    fdSet.SelectRead(1000000);

                    // These start empty, so when no call is finished the check below skips
                    // processing.
                    var callListFinished = new List<Call>();
                    var cdrListFinished = new List<CDR>();
                    var recListFinished = new List<Recording>();
                    var partyChangedListFinished = new List<PartyChanged>();
                    var attendedTransferListFinished = new List<AttendedTransfer>();
                    var pickupListFinished = new List<Pickup>();

                    lock (callList)
                    {
                        // The other lists are locked only when there is work, and in the same
                        // order as ParsePacket.
                        if (callList.Any(c => c.IsFinished))
                        {
                            lock (cdrList) lock (recList) lock (partyChangedList) lock (attendedTransferList)
                                    {
                                        callListFinished = callList.Where(call => call.IsFinished).ToList();
                                        // CDRs are matched to finished calls by CallHistoryId, and
                                        // recordings are matched through those CDRs by SegmentId.
                                        // A recording whose segment has no finished CDR stays in
                                        // recList.
                                        cdrListFinished = cdrList.Where(cdr => callListFinished.Any(call => call.CallHistoryId == cdr.CallHistoryId)).ToList();
                                        recListFinished = recList.Where(rec => cdrListFinished.Any(cdr => cdr.SegmentId == rec.SegmentId)).ToList();
                                        partyChangedListFinished = partyChangedList.Where(p => callListFinished.Any(call => call.CallHistoryId == p.CallHistoryId)).ToList();
                                        attendedTransferListFinished = attendedTransferList.Where(at => callListFinished.Any(call => call.CallHistoryId == at.CallHistoryId)).ToList();
                                        // The whole pickup list is passed as it is, not filtered
                                        // by call.
                                        pickupListFinished = pickupList;
                                    }
                        }
                    }

                    // A finished call with no CDR in the list is not processed. It stays in
                    // callList until a later pass finds one of its CDRs.
                    if (callListFinished.Count > 0 && cdrListFinished.Count > 0)
                    {
                        // Processing runs outside the locks, so packets keep being merged
                        // meanwhile. The unbound recordings are passed as a new list, and the
                        // recordings ProcessData returns become the next unbound list.
                        var ue = _parser.ProcessData(callListFinished, cdrListFinished, recListFinished, partyChangedListFinished, attendedTransferListFinished, [.. unboundRecList], pickupListFinished).GetAwaiter().GetResult();
                        lock (callList) lock (cdrList) lock (recList) lock (partyChangedList) lock (attendedTransferList)
                                {
                                    // Removal uses the snapshot rather than the IsFinished flag,
                                    // so calls that finished while ProcessData ran are kept for
                                    // the next pass.
                                    cdrList.RemoveAll(cdr => callListFinished.Any(copy => copy.CallHistoryId == cdr.CallHistoryId));
                                    callList.RemoveAll(call => callListFinished.Any(copy => copy.CallHistoryId == call.CallHistoryId));
                                    recList.RemoveAll(rec => cdrListFinished.Any(cdr => cdr.SegmentId == rec.SegmentId));
                                    partyChangedList.RemoveAll(p => partyChangedListFinished.Any(pcl => pcl.CallHistoryId == p.CallHistoryId));
                                    attendedTransferList.RemoveAll(at => attendedTransferListFinished.Any(atf => atf.CallHistoryId == at.CallHistoryId));
                                    // Pickups are cleared without matching, and the unbound list
                                    // is refilled only from what ProcessData returned.
                                    pickupList.Clear();
                                    unboundRecList.Clear();
                                    unboundRecList.AddRange(ue);
                                }
                    }
                }
                catch (Exception generic)
                {
                    Log.Error("Worker thread caught exception: {0}", generic.ToString());
                }
            }
            // After a stop, the listener and every receiver are closed; _recv_list itself is not
            // emptied.
            _listener?.Close();
            _listener = null;
            // close all receivers
            foreach (Receiver recv in _recv_list)
            {
                recv.Close();
            }
            Log.Info("Worker thread stopped");
        }


		/// <summary>
		/// New connections are added to _recv_list and join the select set from the next worker
		/// pass. Their packets then go to ParsePacket.
		/// </summary>
		private void _listener_OnAcceptedConnection(Receiver rcv)
		{
			Log.Trace("_listener_OnAcceptedConnection");
			rcv.OnPacketReceived += rcv_OnPacketReceived;
			rcv.OnDisconnection += rcv_OnDisconnection;
			_recv_list.Add(rcv);
		}

		/// <summary>
		/// Detaches both handlers before removing the receiver, so it feeds no further packets or
		/// disconnections here.
		/// </summary>
		private void rcv_OnDisconnection(Receiver rcv)
		{
			Log.Trace("rcv_OnDisconnection");
			rcv.OnDisconnection -= rcv_OnDisconnection;
			rcv.OnPacketReceived -= rcv_OnPacketReceived;
			_recv_list.Remove(rcv);
		}

		private void rcv_OnPacketReceived(byte[] packet)
		{
			ParsePacket(packet);
		}

		/// <summary>
		/// Parses one packet, merges the result into the shared lists and then rebuilds root links
		/// for every call. A packet that yields no events changes nothing, and a parser exception
		/// is logged without touching the lists.
		/// </summary>
		void ParsePacket(byte[] buffer)
		{
			PacketParserResult packetParserResult;
			try
			{
				IPacketParser packetParser = _PacketParserFactory();
				// The parser receives the current unfinished CDRs and unbound recordings so it can
				// link new data to them. Its result replaces both lists below.
				packetParserResult = packetParser.CreateFromPacket(buffer, unfinishedCdrList, unboundRecList);

				if (packetParserResult.Events.Count > 0)
				{
					lock (callList) lock (cdrList) lock (recList) lock (partyChangedList) lock (attendedTransferList)
							{
                                // Each incoming item replaces any stored item with the same
                                // CallHistoryId, so a resent call overwrites the old one instead
                                // of duplicating it. All stored CDRs of a call are dropped when
                                // any new CDR for that call arrives.
                                callList.RemoveAll(c => packetParserResult.Calls.Any(call => call.CallHistoryId == c.CallHistoryId));
                                callList.AddRange(packetParserResult.Calls);

                                cdrList.RemoveAll(l => packetParserResult.CDRs.Any(cdr => cdr.CallHistoryId == l.CallHistoryId));
                                cdrList.AddRange(packetParserResult.CDRs);

                                // Recordings are keyed by SegmentId and EventId together, so
                                // several recordings for one segment can coexist.
                                recList.RemoveAll(r => packetParserResult.Recordings.Any(rec => rec.SegmentId == r.SegmentId && rec.EventId == r.EventId));
                                recList.AddRange(packetParserResult.Recordings);

                                partyChangedList.RemoveAll(p => packetParserResult.PartyChangedList.Any(pcl => pcl.CallHistoryId == p.CallHistoryId));
                                partyChangedList.AddRange(packetParserResult.PartyChangedList);

                                attendedTransferList.RemoveAll(at => packetParserResult.AttendedTransferList.Any(atf => atf.CallHistoryId == at.CallHistoryId));
                                attendedTransferList.AddRange(packetParserResult.AttendedTransferList);

                                // Pickup has no identifier. It the list was not processed in time- discard old events
                                pickupList.Clear();
                                pickupList.AddRange(packetParserResult.Pickups);

                                // Unfinished CDRs and unbound recordings are replaced by what the
                                // parser returned, so any item it did not carry over is dropped.
                                unfinishedCdrList.Clear();
                                unfinishedCdrList.AddRange(packetParserResult.UnfinishedCDRs);

                                unboundRecList.Clear();
                                unboundRecList.AddRange(packetParserResult.UnboundRecordings);

								// Establish call tree
								foreach (var call in callList.Where(c => string.IsNullOrEmpty(c.ReplacedByCallHistoryId)).ToList())
								{
									call.RootCallHistoryId = call.CallHistoryId;
									CDR c = cdrList.OrderBy(l => l.SegmentId).FirstOrDefault(l => l.CallHistoryId == call.CallHistoryId);
									if (c != null)
									{
										call.StartedDateTime = c.StartedDateTime;

										cdrList.Where(l => l.CallHistoryId == call.CallHistoryId).ForEach(l => l.RootCallHistoryId = call.RootCallHistoryId);

										partyChangedList.Where(p => p.CallHistoryId == call.CallHistoryId).ForEach(p => p.RootCallHistoryId = call.RootCallHistoryId);

										attendedTransferList.Where(at => at.CallHistoryId == call.CallHistoryId).ForEach(at => at.RootCallHistoryId = call.RootCallHistoryId);
									}

									// A root call is marked finished even with no CDR; the worker
									// still waits for a CDR before processing it.
									call.IsFinished = true;

									Call parentCall = call;
									// Children found by IsChildOf against callList get this root's
									// id. For example, if call B is a child of root A, then B and
									// all its CDRs, party changes and transfers get
									// RootCallHistoryId A, and B's start time comes from its CDR
									// with the lowest SegmentId.
									callList.Where(o => parentCall.CallHistoryId != null && o.IsChildOf(parentCall.CallHistoryId, callList)).ForEach(call =>
									{
										call.RootCallHistoryId = parentCall.CallHistoryId;
										c = cdrList.OrderBy(l => l.SegmentId).FirstOrDefault(l => l.CallHistoryId == call.CallHistoryId);
										if (c != null)
										{
											call.StartedDateTime = c.StartedDateTime;

											cdrList.Where(l => l.CallHistoryId == call.CallHistoryId).ForEach(l => l.RootCallHistoryId = call.RootCallHistoryId);

											partyChangedList.Where(p => p.CallHistoryId == call.CallHistoryId).ForEach(p => p.RootCallHistoryId = call.RootCallHistoryId);

											attendedTransferList.Where(at => at.CallHistoryId == call.CallHistoryId).ForEach(at => at.RootCallHistoryId = call.RootCallHistoryId);

											// A child with no CDR yet is linked to the root but
											// left unfinished.
											call.IsFinished = true;
										}
									});

								}
							}
				}
			}
			catch (Exception ex)
			{
				Log.Error("CHrecv packet parser got exception: {0}", ex.ToString());
			}
		}

        /// <summary>
        /// Only removes the phone-system subscriptions. It does not stop the worker, which is done
        /// separately by Stop.
        /// </summary>
        public void Dispose()
        {
            if (_phoneSystem != null)
            {
                _phoneSystem.Inserted -= phsys_Upserted;
                _phoneSystem.Updated -= phsys_Upserted;
                _phoneSystem.Deleted -= phsys_Deleted;
            }
        }
    }
}
