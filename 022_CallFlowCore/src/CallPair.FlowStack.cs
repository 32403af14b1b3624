/*
 * Lets one call flow run another as a subroutine, replace itself, or finish. Call pushes a return
 * point holding the calling handler, its completion callback and copies of the current event
 * subscribers, then suspends the caller and starts the new flow on a worker task. Return pops that
 * point, restores the subscribers and handler, resumes a suspended caller and reports the result
 * to it. With an empty stack, Return in Work mode sends the call to the default destination stored
 * by SetDefaultRoute, or terminates it when none is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CallFlow;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;


namespace CallFlowCore
{
    /// <summary>
    /// Each call subroutine preserves the context of return to callers script:
    /// <lu>
    /// <li>Original callhandler to manage its execution mode</li>
    /// <li>Original method to invoke on return</li>
    /// <li>Original callback lists that might have passed by value - it will be provided again</li>
    /// </lu>
    /// </summary>
    partial class CallPair
    {
        /// <summary>
        /// completed is not called here. It runs when Return pops this entry, or with false when
        /// the new flow fails to start.
        /// </summary>
        public void Call(string CallFlow, Action<bool> completed, Dictionary<string, string> CallerDataOverrides = null)
        {
            lock (this) // prevent access to call flow handler on kernel-level notification level
            {
                // Subscriber lists are copied into arrays, so later changes to the events do not
                // affect what Return restores.
                stack.Push( new ReturnPoint()
                {
                    returnScript = CallHandler,
                    actionToCall = completed,
                    OnDTMFInput = OnDTMFInput?.GetInvocationList().Cast<Action<char>>().ToArray(),
                    OnPartyChanged = OnPartyChanged?.GetInvocationList().Cast<Action>().ToArray(),
                    OnTerminated = OnTerminated?.GetInvocationList().Cast<Action>().ToArray(),
                    callparams = CallerDataOverrides
                } );
            }
            try
            {
                // run invoked call flow in a separate thread to avoid thread-locking inside it
                lock ( this )
                {
                    var current = CallHandler;
                    // The handler is obtained before the task starts, so a failure here reaches
                    // the outer catch, which pops the entry just pushed.
                    var startCallFlow = global::CallFlow.ScriptingHost.GetInstance(this, CallFlow);

                    // The caller is suspended both on the worker task and right after it is
                    // queued, in each case only if it was in Work. Whichever runs second finds the
                    // caller already suspended.
                    _ = Task.Run( () =>
                    {
                        try
                        {
                            if ( current?.ExecutionMode == ScriptExecutionMode.Work && current is ICallHandlerEx scriptingCurrent )
                                scriptingCurrent.ExecutionMode = ScriptExecutionMode.Suspended;
                            
                            startCallFlow.Start();
                        }
                        catch
                        {
                            logger.LogError("Failed to Start handler {Type}", startCallFlow?.GetType() );
                            // On a start failure, the stack unwinds back to the calling handler,
                            // which receives false.
                            ReturnToHandler(false, current);
                        }
                    } );

                    if ( current?.ExecutionMode == ScriptExecutionMode.Work 
                        && current is ICallHandlerEx scripting )
                        scripting.ExecutionMode = ScriptExecutionMode.Suspended;
                }
            }
            catch
            {
                logger.LogWarning("Failed to run Call task" );
                // callback will never be called
                stack.Pop();
                throw;
            }
        }
        /// <summary>
        /// Pops entries with Return(false) until the top entry returns to handler, then pops that
        /// entry too, so every nested flow above it is also completed with false. If no entry
        /// matches, the stack empties and the final Return(false) takes the default route path.
        /// </summary>
        private void ReturnToHandler(bool retval, CallFlow.ICallHandler handler)
        {
            lock ( this )
            {
                logger.LogError("Stack rewinding to {Type}", handler.GetType().Name);
                while ( stack.Count > 0 )
                {
                    if ( stack.Peek().returnScript == handler )
                        break;
                    Return(false);
                }

                Return(false);
            }
        }

        // this might get thrown from the returning script (garbage collector) -
        // the scripting exception should be processed in this case
        public void SwitchTo(string CallFlow)
        {
            // Replaces the running flow without pushing a return point, so a later Return goes to
            // whichever entry is already on the stack. DTMF, party-changed and termination subscribers
            // are reset, and those of the top entry are added. The previous handler is put into Standby even
            // when the switch fails, and a failure runs Return(false).
            var prev = CallHandler;
            try
            {
                lock (this)
                {
                    logger.LogInformation( "Switching to {CallFlow}", CallFlow );
                    OnTerminated = null;
                    OnDTMFInput = null;
                    OnPartyChanged = null;

                    if ( stack.Count > 0 )
                    {
                        var ret = stack.Peek();

                        if ( ret.OnTerminated is not null )
                            foreach ( var h in ret.OnTerminated )
                                OnTerminated += h;
                        if ( ret.OnDTMFInput is not null )
                            foreach ( var h in ret.OnDTMFInput )
                                OnDTMFInput += h;
                        if ( ret.OnPartyChanged is not null )
                            foreach ( var h in ret.OnPartyChanged )
                                OnPartyChanged += h;
                    }

                    var startCallFlow = global::CallFlow.ScriptingHost.GetInstance(this, CallFlow);
                    startCallFlow.Start();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Return(false) on error");
                Return(false);
            }
            finally
            {
                if ( prev is ICallHandlerEx scripting )
                    scripting.ExecutionMode = ScriptExecutionMode.Standby;
            }
        }

        /// <summary>
        /// With entries on the stack, this resumes the caller; with an empty stack, the call leaves
        /// the scripts. Exceptions are only logged.
        /// </summary>
        public void Return(bool success)
        {
            try
            {
                lock ( this )
                {
                    if (stack.Count > 0)
                    {
                        // clear temporary stuff
                        OnDTMFInput = null;
                        OnTerminated = null;
                        OnPartyChanged = null;
                        lastprompt = default;
                        lastPlayPromptOptions = PlayPromptOptions.Disable;
                        lastfinished = null;
                        // restore from saved state
                        var restorefrom = stack.Pop();
                        if (restorefrom.OnTerminated is not null)
                            foreach ( var h in restorefrom.OnTerminated )
                                OnTerminated += h;
                        if ( restorefrom.OnDTMFInput is not null )
                            foreach ( var h in restorefrom.OnDTMFInput )
                                OnDTMFInput += h;
                        if ( restorefrom.OnPartyChanged is not null )
                            foreach ( var h in restorefrom.OnPartyChanged )
                                OnPartyChanged += h;
                        
                        // The flow being left is put into Standby before the stored handler
                        // becomes current. Only a Suspended caller is switched back to Work; one
                        // already in Standby, for example after termination, stays there, yet its
                        // callback still runs.
                        if ( CallHandler != restorefrom.returnScript )
                        {
                            logger.LogInformation("Returning from {HandlerType} to {ScriptType}", CallHandler.GetType().Name, restorefrom.returnScript.GetType().Name);
                            ((ICallHandlerEx)CallHandler).ExecutionMode = ScriptExecutionMode.Standby;
                            CallHandler = restorefrom.returnScript;
                        }

                        // if the call is still live - restart the call flow
                        if ( CallHandler.ExecutionMode == ScriptExecutionMode.Suspended )
                        {
                            ((ICallHandlerEx)CallHandler).ExecutionMode = ScriptExecutionMode.Work;
                        }

                        // restart callflow with the call pair in respective state
                        restorefrom.actionToCall(success);
                    }
                    else
                    {
                        // Default routing happens only while the current handler is in Work mode.
                        // A Suspended or Standby handler only leads to a log line.
                        if ( CallHandler?.ExecutionMode == ScriptExecutionMode.Work )
                        {
                            logger.LogInformation("Return stack is empty. '{Status}' connection is routed to - {Dest}({Name})", Status, this["public_default_destination"], this["public_default_nameooverride"]);
                            var defaultDestination = this["public_default_destination"];
                            if (string.IsNullOrEmpty(defaultDestination))
                            {
                                logger.LogInformation("No default destination specified. Terminating connection in status '{Status}'", Status);
                                Terminate();
                                return;
                            }

                            // we need to refetch by default destination to figure out if this is a url destination
                            var dn = (defaultDestination[0] != 'V' ? ps.GetDNByNumber(defaultDestination) : (ps.GetDNByNumber(defaultDestination.Substring(1)) ?? ps.GetDNByNumber(defaultDestination)));
                            // A leading V selects voicemail: "V100" is looked up as 100, and
                            // because the found number differs from the stored text, the mailbox
                            // flag is set. "200" is looked up as is and gives false. If no lookup
                            // finds a DN, the raw text is used without the mailbox flag.
                            var viavoicemail = dn is not null && dn.Number != defaultDestination;


                            switch ( Status )
                            {
                                // A ringing call is diverted to the number, or to its mailbox when
                                // viavoicemail is true.
                                case ConnectionStatus.Ringing:
                                    logger.LogInformation("Using Divert({Number}, {MailBox}) for the connection in Ringing state.", dn?.Number ?? defaultDestination, viavoicemail);
                                    Divert(dn?.Number ?? defaultDestination, viavoicemail );
                                    break;
                                case ConnectionStatus.Talking:
                                    // A talking call to a ring group or park extension is blind
                                    // transferred. Any other destination is tried with RouteTo for
                                    // up to 300 seconds, and this leg is terminated when the route
                                    // completes, whatever the result.
                                    if ( dn is RingGroup or ParkExtension )
                                    {
                                        logger.LogInformation("Using ReplaceWith (Blind transfer) to reach requested destination");
                                        ReplaceWith( dn.Number );
                                    }
                                    else
                                    {
                                        logger.LogInformation("Using RouteTo with terminate on failure");
                                        RouteTo(dn?.Number ?? defaultDestination, this["public_default_nameooverride"], 300,
                                            x =>
                                            {
                                                Terminate();
                                            } );
                                    }
                                    break;
                                // Any other status terminates the call.
                                default:
                                    logger.LogError("Connection in status {Status} cannot be routed to other destination. Terminating call flow", Status);
                                    Terminate();
                                    break;
                            }
                        }
                        else
                        {
                            logger.LogInformation("Ignoring default route bacause '{ExecutionMode}' mode does not support it", CallHandler?.ExecutionMode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Return failed");
            }
        }
       
        /// <summary>
        /// completed receives whether the attach task completed successfully, and it runs as a
        /// continuation of that task.
        /// </summary>
        public void AttachCallerData( Dictionary<string, string> data, Action<bool> completed )
        {
            CallControlAPI.AttachConnectionDataAsync(
                Caller as ActiveConnection,
                data ).ContinueWith( x => completed( x.IsCompletedSuccessfully ) );
        }
    }
}
