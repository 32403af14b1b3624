/*
 * Implements live call control for scripts and handles the event feed from the media dialogue.
 * Reroutes, recordings and prompts are asynchronous: each request stores a pending callback with
 * an identifier. State reports arriving through DtmfString, Recording, CurrentPrompt and
 * VerifyRoute complete that callback once and then clear it. Start decides when the script may
 * begin, and later releases work queued until media is ready. FireTerminated puts every stacked
 * script into Standby, cancels media-bound tasks and schedules one delayed garbage collection.
 * lock(this) is re-entrant, so these methods can call each other while holding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SOLLAVEX.PBXAPI;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;
using CallFlow;
using System.Diagnostics.CodeAnalysis;
using Task = System.Threading.Tasks.Task;

namespace CallFlowCore
{
    partial class CallPair
    {
        public void CancelReroute()
        {
            CancelReroute( false );
            
        }
        /// <summary>
        /// The pending route is cleared before its callback runs, so a handler that starts a new
        /// RouteTo is not cancelled in turn. The public overload reports false and VerifyRoute
        /// reports true. Nothing happens when no route is pending.
        /// </summary>
        private void CancelReroute(bool result)
        {
            lock (this)
            {
                if (currentRouteID is not null)
                {
                    Connection?.CancelRerouteRequest( currentRouteID );

                    var handler = RerouteComplete;
                    currentRouteID = null;
                    RerouteComplete = null;
                    handler?.Invoke(result);
                }
            }
        }

        public void StartRecording(RecordDirection recordDirection, Action<bool> started)
        {
            StartRecording( null, recordDirection, started );
        }
        /// <summary>
        /// Only one recording may run at a time, and only while the script is in Work mode.
        /// Otherwise an InvalidOperationException is logged and rethrown. The started callback is
        /// held until Recording receives a state report for the requested file.
        /// </summary>
        public void StartRecording( string FileName, RecordDirection recordDirection, Action<bool> started)
        {
            try
            {
                lock (this)
                {
                    if ( LocalRecordingState != LocalRecordingState.Recording
                        && CallHandler?.ExecutionMode == ScriptExecutionMode.Work )
                    {
                        // Without a file name, a unique name is built from a temp file name, an
                        // incremented counter and .wav, for example <temp>.3.wav.
                        var reqfile = FileName ?? $"{Path.GetTempFileName()}.{Interlocked.Increment( ref currentRecording )}.wav";
                        // Stored before the request, as its state report may arrive before the
                        // service call returns.
                        record_started_callback = started;
                        last_requested_file = reqfile;

                        // Any stream left from an earlier recording is released, so Recording
                        // opens a fresh one for this file.
                        LocalRecordingStream?.Dispose();
                        LocalRecordingStream = null;

                        ps.ServiceCall(Connection.DN.Number,
                            new Dictionary<string, string>
                            {
                                ["method"] = "rec_start",
                                ["sip_dialog_id"] = qdialogue.GetName(),
                                ["file"] = reqfile,
                                ["mode"] = ((int)recordDirection).ToString()
                            } );
                    }
                    else
                    {
                        throw new InvalidOperationException($"Recording cannot be started CallHanlde.ExecutionMode = {CallHandler?.ExecutionMode}, ICall.LocalRecordingState={LocalRecordingState}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception");
                throw;
            }
        }
        /// <summary>
        /// Errors are only logged and not reported to the script. deleteFile is sent as cancel=1.
        /// </summary>
        public void StopRecording(bool deleteFile)
        {
            try
            {
                ps.ServiceCall(Connection.DN.Number,
                    new Dictionary<string, string>
                    {
                        ["method"] = "rec_stop",
                        ["sip_dialog_id"] = qdialogue?.GetName(),
                        ["cancel"] = deleteFile ? "1" : "0"
                    } );
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cannot stop recording");
            }
        }

        /// <summary>
        /// Any earlier pending route is cancelled first, which completes its callback with false.
        /// Each request gets its own target ID, such as scriptinghost.7, which VerifyRoute later
        /// looks for among the other call parties.
        /// </summary>
        public void RouteTo(string destination, string nameaddr, int timeout_seconds, Action<bool> completed )
        {
            try 
            {
                lock ( this )
                {
                    CancelReroute();
                    RerouteComplete = completed;

                    currentRouteID = $"scriptinghost.{RequestTargetID++}";

                    // A false result is turned into an exception, so rejected requests and failing
                    // requests share the catch path.
                    if ( !Connection.Reroute(new RouteRequest[]{
                        new(){TargetID = currentRouteID, Destination = destination, TimeOut = TimeSpan.FromSeconds(timeout_seconds), CustomSource = nameaddr }
                    }) )
                        throw new Exception();
                }
            }
            catch 
            {
                logger.LogWarning("Route to {Destination} has failed", destination);
                // The failure is reported from a new task, after this lock has been released.
                new Task(() => { CancelReroute( false ); } ).Start();
            }
        }
        /// <summary>
        /// Indicates whether the call would have IVR mode as soon as it is routed to the endpoint
        /// </summary>
        public bool AutoAnswer => connection.DN.GetPropertyValue("AUTOANSWER") != "0"
                                  && connection.DN is not (Group or RingGroup or ParkExtension or IVR);
        /// <summary>
        /// Early start is allowed while ringing, either when public_qticket is attached or, for an
        /// IVR extension, when public_ivr_ready is set.
        /// </summary>
        bool CanEarly
        {
            get
            {
                if ( !string.IsNullOrEmpty( connection?["public_qticket"] ) && connection?.Status == ConnectionStatus.Ringing )
                    return true;
                if ( connection.DN is IVR && !string.IsNullOrEmpty( connection[ "public_ivr_ready" ] )  )
                    return connection.Status == ConnectionStatus.Ringing;
                return false;
            }
        }
        /// <summary>
        /// Media counts as ready once the connection is talking and a media dialogue exists. An IVR
        /// extension counts as ready without a dialogue.
        /// </summary>
        bool Ready => connection?.Status == ConnectionStatus.Talking && ( qdialogue is not null || connection?.DN is IVR );


        public bool MediaChannelReady => Ready;

        /// <summary>
        /// FireTerminated cancels this token, which cancels every task from CreateInternalTask that
        /// asked for media cancellation.
        /// </summary>
        public CancellationToken MediaCancellation => MediaCancellationTokenSource.Value.Token;
        

        /// <summary>
        /// The first successful call starts the script. That requires either early start on an
        /// extension that does not auto answer, or media already ready, and in both cases
        /// CaptureCallerData must succeed. If the handler's Start throws, the error is logged and
        /// started stays false, so a later call tries again.
        /// </summary>
        public void Start()
        {
            // After the script has started, later calls only wait for media. The first call that
            // finds media ready runs the handlers queued by RunWithMedia, once.
            if ( started )
            {
                if (!answered && Ready )
                {
                    lock ( this )
                    {
                        OnMediaReady?.Invoke();
                        OnMediaReady = null;
                        answered = true;
                    }
                }
                return;
            }

            if ( (AutoAnswer == false && CanEarly ) || Ready )
            {
                if (CaptureCallerData() )
                {
                    try
                    {
                        logger.LogDebug("Scripting {CallHandler}", CallHandler?.GetType());

                        CallHandler.Start();
                        // answered stays false when the script started early while ringing, which
                        // leaves the queued media handlers for a later Start call.
                        answered = Ready;
                        started = true;
                    }
                    catch(Exception ex)
                    {
                        logger.LogError(ex, "Script {CallHandler} failed to Start", CallHandler?.GetType());
                    }
                }
            }
            else
            {
                logger.LogInformation("Call is not ready AutoAnser={AutoAnswer} ConnectionStatus={Status}", AutoAnswer, connection?.Status);
            }
        }
        /// <summary>
        /// Rejects the call through Drop. A missing connection or a failing drop is only logged.
        /// </summary>
        public void Terminate()
        {
            try
            {
                if ( Connection is not null )
                {
                    Connection.Drop( PhoneSystem.DropRingingAction.Reject );
                }
                else
                    logger.LogWarning("Failed to process ICall.Terminate - connection does not exist");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Drop request failed.");
            }
        }
        /// <summary>
        /// Each reported DTMF value is treated as growing from the previous one, so the last value
        /// is kept to find the new digits.
        /// </summary>
        string lastInput = "";

        internal void DtmfString(string input)
        {
            try
            {
                // If the new value extends the previous one, only the suffix is new: previous "12"
                // and input "123" give "3". A value that does not start with the previous one is
                // taken whole, and an unchanged value gives nothing.
                var effectiveinput = input.StartsWith( lastInput, StringComparison.Ordinal ) ? input[ lastInput.Length.. ] : input;

                if ( effectiveinput.Length > 0 )
                {
                    var notIgnored = !IgnoreDTMF; // remember if we have allowed dtmf on start
                    // The interrupt reuses PlayPrompt with an empty array, which stops playback
                    // and completes the interrupted prompt's callback with false.
                    if ( lastprompt != default && lastPlayPromptOptions.HasFlag( PlayPromptOptions.InterruptOnDTMF) )
                    {
                        // qdialog bug: seems to be reporting PBX notification here on the thread of reciever notification thread 
                        // it doubles prompt stop request - in this case there will be just warning on 
                        // interrup Already interrupted
                        // prompts - qdialogue plugin itself shall detect this itself

                        PlayPrompt(
                            null,
                            Array.Empty<string>(),
                            lastPlayPromptOptions, // just invoke stop with the lates options
                            null);
                    }

                    // The decision uses IgnoreDTMF as it was before the interrupt, because
                    // PlayPrompt recomputes IgnoreDTMF from the options it receives.
                    if (notIgnored)
                    {
                        // Digits are delivered one at a time to each subscriber separately, and a
                        // subscriber that throws is logged and stops neither the other subscribers
                        // nor the remaining digits.
                        foreach ( var sym in effectiveinput )
                        {
                            InvokeEach( OnDTMFInput, handler => handler( sym ), nameof( OnDTMFInput ) );
                        }
                    }

                    // This is updated only when there was new input, so the comparison base moves
                    // forward with each delivered batch.
                    lastInput = input;
                }
            }
            catch ( Exception ex )
            {
                logger.LogError( ex, "DTMF handler has failed" );
            }
        }

        /// <summary>
        /// Handles a recording state report, treating an unrecognised state as Stopped. The started
        /// callback fires only for the file last requested by StartRecording, and only once.
        /// </summary>
        internal void Recording(string recordingstate, string current_file)
        {
            if ( !Enum.TryParse( recordingstate, out LocalRecordingState state ) )
                state = LocalRecordingState.Stopped;

            if ( LocalRecordingState != state )
            {
                LocalRecordingState = state;
            };

            if ( current_file == last_requested_file )
            {
                if ( state == LocalRecordingState.Recording && LocalRecordingStream is null )
                {
                    try
                    {
                        // The file is opened for reading with write and delete sharing, so the
                        // recorder can keep writing and the file can still be removed. If opening
                        // fails, the only result is that no stream is available.
                        LocalRecordingStream = new FileStream( current_file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete );
                    }
                    catch ( Exception ex )
                    {
                        // such loss is not worth of exception. Script host will handle this oserwise
                        logger.LogInformation( ex, "Expected recording file '{File}' cannot be opened for Read", current_file );
                    }
                }
                // Reports true when the first report for the file says Recording and false for any
                // other state. Clearing the callback prevents a second call.
                record_started_callback?.Invoke( state == LocalRecordingState.Recording );
                record_started_callback = null;
            }
        }
        internal void CurrentPrompt(string strid)
        {
            lock (this)
            {
                // Only the request whose ID is reported is completed. The ID and callback are
                // cleared before invoking, so repeated reports of the same ID are ignored.
                if ( lastprompt != default && int.TryParse( strid, out var id ) && lastprompt == id)
                {
                    // report only once
                    var lastsubmitted = lastfinished;
                    lastprompt = default;
                    lastfinished = null;

                    lastsubmitted?.Invoke(true);


                    // continue processing dtmf comming from the line
                    if ( lastPlayPromptOptions.HasFlag( PlayPromptOptions.EnableDTMFOnEnd ) )
                        IgnoreDTMF = false;
                }
            }
        }
        /// <summary>
        /// A handler already in Standby is left there. Handlers that do not implement
        /// ICallHandlerEx cannot have their mode changed.
        /// </summary>
        void SetExecutionMode(ScriptExecutionMode newMode)
        {
            lock ( this )
            {
                // we should not change it just in case it had been terminate externally
                if (CallHandler?.ExecutionMode != ScriptExecutionMode.Standby)
                    if (CallHandler is ICallHandlerEx scriptingContext )
                        scriptingContext.ExecutionMode = newMode;
            }
        }

        /// <summary>
        /// Puts the current handler and every handler on the return stack into Standby, so Return
        /// will not switch any of them back to Work. It then cancels media-bound tasks and notifies
        /// subscribers under the lock, each separately, logging their exceptions.
        /// </summary>
        internal void FireTerminated()
        {
            // technically we only should call playprompt defaults, stop prompt options and all the dtmf-related ones once
            // not twice. Script might be requesting work even on Terminated ... who needs dtmf then?
            lock ( this )
            {
                SetExecutionMode( ScriptExecutionMode.Standby );

                foreach ( var ret in stack )
                    if ( ret.returnScript is ICallHandlerEx scripting )
                        scripting.ExecutionMode = ScriptExecutionMode.Standby;

                MediaCancellationTokenSource.Value.Cancel();

                InvokeEach( OnTerminated, handler => handler(), nameof( OnTerminated ) );
            }

            // The flag is checked and set under the static lock. The task clears the flag after
            // collecting, even when an exception was caught.
            lock (_GCTaskSync)
            {
                if ( GCTaskRunning is false )
                {
                    // on hangup for each call we start a GC after 5 seconds delay to pick up all finalizers
                    // it might be getting called a plenty of times, but it should be fine - we only start the task
                    // if it's not already running from the prev. call
                    GCTaskRunning = true;
                    _ = Task.Run( async () =>
                     {
                         try
                         {
                             await Task.Delay( 5000 );
                             GC.Collect();
                             GC.WaitForPendingFinalizers();
                         }
                         catch { }
                         GCTaskRunning = false;
                     } );
                }
            }
        }

        /// <summary>
        /// Calls each subscriber of an event separately; a subscriber that throws is logged and
        /// does not stop the others.
        /// </summary>
        private void InvokeEach<T>( T handlers, Action<T> invoke, string name ) where T : Delegate
        {
            foreach ( var handler in handlers?.GetInvocationList() ?? [] )
            {
                try
                {
                    invoke( (T)handler );
                }
                catch ( Exception ex )
                {
                    logger.LogError( ex, "{Event} handler failed", name );
                }
            }
        }

        /// <summary>
        /// For API calls (3cxpscomcpp2) we do not want to have any notifications after 
        /// </summary>
        internal void VerifyRoute()
        {
            lock (this)
            {
                // A pending route counts as finished with true once no other party carries its
                // requested-target-id. The check runs under the same lock as RouteTo.
                if (currentRouteID is not null && Connection is not null && !Connection.OtherCallParties.Where(x => x["requested-target-id"] == currentRouteID).Any())
                {
                    CancelReroute(true);
                }
            }
        }        
    }
}
