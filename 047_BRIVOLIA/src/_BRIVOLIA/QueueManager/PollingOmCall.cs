/*
 * Models one reroute of a parent incoming call to a dialed number, or a pickup of one. PBX
 * connection updates and deletions arrive through Update and Delete and become ringing,
 * established and terminated events. Dial sends a reroute-to command and starts a guard timer that
 * cancels the reroute if no connection update arrives within the timeout. Reject sends
 * cancel-reroute and stores the failure that is reported when the last connection to the dialed
 * number disappears.
 */
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager;

public class PollingOmCall
{
	private bool          _terminated;
	private bool          _established;
	/// <summary>
	/// This is the failure reported on termination. It defaults to 487 "Cancelled", Reject replaces
	/// it, and Delete changes it to 202 if the call was established.
	/// </summary>
	private QmInterfaces.Failure _failure = new QmInterfaces.Failure(487, "Cancelled");

	public  string        CallGUID { get; }
	public  string From     { get; set; }
	private readonly ILogger<PollingOmCall>          logger;
	private readonly ILoggerFactory                  loggerFactory;
	private readonly IncomingCall                    _parent;
	private readonly IPhoneSystem                    phoneSystem;
	/// <summary>
	/// Current PBX connections of this reroute, keyed by connection ID. Update inserts or replaces
	/// entries and Delete removes them, under a lock on the dictionary itself.
	/// </summary>
	private readonly Dictionary<int, ActiveConnection> _connections = new Dictionary<int, ActiveConnection>();
	private readonly int                             _timeout;
	private readonly bool                            _pickup;

	public event Action<PollingOmCall> OnRinging; // someone is ringing
	public event Action<PollingOmCall, ActiveConnection> OnEstablished;
	public event Action<PollingOmCall, QmInterfaces.Failure> OnTerminated;

	internal string ParentCallGUID => _parent?.CallGUID;

	/// <summary>
	/// With a null parent the constructor returns early, leaving CallGUID, timeout and registration
	/// unset. The GUID is the parent's ToUser, a dot, and 32 hex digits.
	/// </summary>
	internal PollingOmCall(ILoggerFactory loggerFactory, IncomingCall parent, IPhoneSystem phoneSystem, int timeout)
	{
		this.loggerFactory = loggerFactory;
		this.phoneSystem = phoneSystem;
		this.logger = loggerFactory.CreateLogger<PollingOmCall>();
		if (parent == null)
			return;
		_parent= parent;
        CallGUID = _parent.Info.ToUser + "." + Guid.NewGuid().ToString("N");

		_timeout = timeout;

		_parent.AddToPolling(this);
	}

	/// <summary>
	/// A pickup takes its GUID from the connection's requested-target-id attribute. Dial sends that
	/// same attribute with reroute-to, which ties the pickup to an existing reroute.
	/// </summary>
	internal PollingOmCall(ILoggerFactory loggerFactory, IncomingCall parent, IPhoneSystem phoneSystem, ActiveConnection ac)
	{
		this.loggerFactory = loggerFactory;
		this.phoneSystem = phoneSystem;
		this.logger = loggerFactory.CreateLogger<PollingOmCall>();
		if (parent == null)
			return;
		_pickup = true;
		DialedNumber = ac.DN?.Number + "(pickup)";


		_parent= parent;
        CallGUID = ac["requested-target-id"];
        _parent.AddToPolling(this);
	}

	internal int CallId    => _parent?.CallID ?? -1;
	internal string HistoryId  => "";
	private bool _ringing;

	internal void Update(ActiveConnection ac)
	{
		// Any connection update means the PBX has acted on the reroute, so the dial timeout guard
		// is no longer needed. It is taken atomically, as Reject may cancel it on another thread.
		Interlocked.Exchange(ref _dialingGuard, null)?.Cancel();
      
        logger.LogTrace("PollingOmCall.Update({A}). AC.ID={B}, AC.DN={C}, Number={D}, CallGUID={E}", ac.CallID, ac.ID, ac.DN?.Number, DialedNumber, CallGUID);
        lock (_connections)
        if (!_connections.TryGetValue(ac.ID, out var conn))
        {
            _connections.Add(ac.ID, ac);
        }
        else
        {
            _connections[ac.ID] = ac;
        }

		// The first time any connection is Connected, the call becomes established. The parent is
		// then told the transfer succeeded (202), and the method returns so that no ringing event
		// follows.
		if (_connections.Any(x => x.Value.Status == ConnectionStatus.Connected) && !_established)
		{
			_established = true;
            if (OnEstablished != null)
            {
                OnEstablished?.Invoke(this, ac);
            }
            else if (_pickup)
            {
				_parent.FirePickUp(ac);
            }
			
            _parent.FireTerminated(new QmInterfaces.Failure(202, "Transfer OK"));

            return;
        }
        
        // Ringing is raised at most once per reroute, on the first update that shows any
        // connection ringing.
        if (!_ringing)
		if (_connections.Any(x => x.Value.Status == ConnectionStatus.Ringing))
		{
			_ringing = true;
			OnRinging?.Invoke(this);
		}
	}
	internal void Delete(ActiveConnection ac)
	{
		if (ac != null)
		{
			Interlocked.Exchange(ref _dialingGuard, null)?.Cancel();
			logger.LogTrace("PollingOmCall.Delete({A}). AC.ID={B}, AC.DN={C}, Number={D}, CallGUID={E}", ac.CallID, ac.ID, ac.DN?.Number, DialedNumber, CallGUID);
            lock (_connections)
            _connections.Remove(ac.ID);
        }

        lock (_connections)
        if (!_terminated)
        {
			// Termination happens only when no connection left belongs to the dialed number.
			// _terminated, checked and set under the lock, makes sure OnTerminated and
			// RemoveFromPolling run only once, also when Delete(null) from the dial timeout or from
			// Reject runs beside a PBX delete. Reject and Cancel take no lock, so handlers may call
			// them.
			if (!_connections.Any(x=> x.Value.DN?.Number == DialedNumber)) // no connection to the dialed number left
			{ 
				_terminated = true;
				if (_established)
					_failure = new QmInterfaces.Failure(202, "Transfer OK");
				OnTerminated?.Invoke(this, _failure);
				_parent.RemoveFromPolling(this, _established);
				return;
			}
        }
		
	}

	/// <summary>
	/// This raises OnTerminated with the current failure without setting _terminated, so a later
	/// Delete can raise it again.
	/// </summary>
	internal void Cancel()
	{
        logger.LogTrace("PollingOmCall.Cancel(). ParentCallGUID={Value}, Number={Number}", ParentCallGUID, DialedNumber);
        if (_connections.Count == 0)
		{
			Interlocked.Exchange(ref _dialingGuard, null)?.Cancel();
		}
		OnTerminated?.Invoke(this, _failure);
	}

	private TimedoutAction _dialingGuard;

	public  string DialedNumber { get; private set; }
	public  bool Dial(string number, string onbehalf)
	{
		DialedNumber = number;
        var args = new Dictionary<string, string>
		{
			["call-id"]            = _parent.Connection.CallID.ToString(),
			["leg-id"]             = _parent.Connection.CallConnectionID.ToString(),
			["destination"]        = number,
			["timeout"]            = $"{_timeout+2}",
			["source_nameaddr"]	   = From,
			["requested-target-id"] = CallGUID,
		};
		if (onbehalf != null)
			args["on_behalf"] = onbehalf;

        try
		{
			logger.LogTrace("PhoneSystem.InvokeCommand 'reroute-to'. Number={Number}, From={From}", number, From);
			phoneSystem.InvokeCommand("reroute-to", args);

			// When the guard fires, it sends cancel-reroute and then calls Delete(null). With no
			// connections recorded, that terminates the call with the current failure.
			_dialingGuard = new TimedoutAction(loggerFactory.CreateLogger<TimedoutAction>(), $"PollCall.CallId={CallId}, CallGUID={CallGUID}, Number={number}", ()=> 
			{
                try
                {
                    phoneSystem.InvokeCommand("cancel-reroute", args);
                }
                catch
				{
                    logger.LogTrace("'cancel-reroute' has failed. Number={Number}, From={From}", number, From);
                }
                Delete(null);
				return;
            }, (uint) _timeout*1000);

            return true;
		}
		catch (Exception)
		{
            // If reroute-to throws, the call is removed from the parent's polling and false is
            // returned. No guard is started in that case.
            logger.LogTrace("PollingOnCall.Dial() failed. Number={Number}, From={From}", number, From);
			_parent.RemoveFromPolling(this, false);
			return false;
		}
	}

	public  void Dispose()
	{
	}

    public  bool Reject(int code, string text)
	{
		if (_terminated)
			return false;

		// An established callback call cannot be rejected, so false is returned. The caller then
		// treats the cancel as not sent.
		if (_established && _parent.IsCallBack) // REDIRTO/CALLBACK
			return false;	// fake: callback target

		_failure = new QmInterfaces.Failure(code, text);
		Interlocked.Exchange(ref _dialingGuard, null)?.Cancel();
        try
		{
            var args = new Dictionary<string, string>
            {
                ["call-id"]             = _parent.Connection.CallID.ToString(),
                ["requested-target-id"] = CallGUID,
            };
			logger.LogTrace("PhoneSystem.InvokeCommand 'cancel-reroute'. call-id={A}, CallGUID={B}", _parent.Connection.CallID, CallGUID);
            phoneSystem.InvokeCommand("cancel-reroute", args);
        }
        catch
		{
            logger.LogTrace("'cancel-reroute' has failed for polling connection. call-id={A}, CallGUID={B}", _parent.Connection.CallID, CallGUID);
        }
		// With no connections, no PBX delete event will arrive to end the call, so Delete(null) is
		// run on the thread pool to raise termination. Reject still returns true even if
		// cancel-reroute threw.
		if (_connections.Count == 0)
		{
            Task.Run(()=> Delete(null));
		}
		return true;
    } 
}
