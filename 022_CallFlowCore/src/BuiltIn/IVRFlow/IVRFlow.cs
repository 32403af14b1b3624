/*
 * Handles a call reaching a voice menu. When time-based routing names a destination other than
 * Reject, a service call asks the PBX to play a routing prompt, the script polls until the call
 * reports the prompt played, then routes; with no prompt and no active talk it diverts directly.
 * Otherwise a "proceed" service call is sent. On every path the finally block waits for the call's
 * termination event.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration.Interop;
using SOLLAVEX.PBXAPI;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Exceptions;
using CallFlow;

namespace CallFlowCore.BuiltIn.IVRFlow
{
	public class IVRFlow : ScriptBase<IVRFlow>
	{
		public override async Task<bool> StartAsync()
		{
			// Subscribed before any await so a termination at any point completes the source; the
			// empty catch absorbs SetResult throwing if the event fires again.
			var completionSource = new TaskCompletionSource();
			MyCall.OnTerminated +=() =>
			{
				try { completionSource.SetResult(); } catch { }
			};

			CallControlResult lastresult = null;
			bool scriptCompleted = false;

			try
			{
				if (MyCall.DN is IVR ivr)
				{
					var current_destination = ivr.GetTimeBasedRoutingInfo();
					MyCall.Info($"Proceed to {current_destination}");
					if (current_destination.destination.To != DestinationType.Reject)
					{
						// A call already Talking also takes this path, with "Empty.wav" standing
						// in for a disabled prompt.
						if (current_destination.prompt_enabled || MyCall.Status == ConnectionStatus.Talking)
						{
							using (var rpc = new RPCParameters
								{
									{ "sip_dialogue_id", MyCall["sip_dialog_set_id"] },
									{ "method", "play_routing_prompt" },
									{ "prompt", current_destination.prompt_enabled ? current_destination.prompt : "Empty.wav" },
									{ "moh", "USProgresstone.wav" }
								})
							{
								await CallControlAPI.ServiceCallAsync(MyCall.DN, rpc);
							}

							MyCall.Info("Playing prompt '" + current_destination.prompt + "'");
							// Checks once a second; stops when public_routing_prompt_played is
							// non-empty or ExecutionMode becomes Finished.
							while(ExecutionMode!=ScriptExecutionMode.Finished)
							{
								if (await Task.Delay(1000).ContinueWith(x => !string.IsNullOrEmpty(MyCall["public_routing_prompt_played"]))) break;
							}

							// Only a still-Running script routes; otherwise the private exception
							// jumps to its catch with lastresult null.
							if (ExecutionMode == ScriptExecutionMode.Running)
							{
								MyCall.Info($"Routing call to {current_destination}");
								lastresult = await CallControlAPI.RouteToAsync(MyCall, current_destination.destination, 180, current_destination.reason);
							}
							else
							{
								MyCall.Info("Skip routing due to call termination");
								throw new CallTerminatedOnPlayingInitialPrompt();
							}
						}
						else
						{
							MyCall.Info($"Diverting call to {current_destination.destination} at {current_destination.reason} without prompt");
							lastresult = await CallControlAPI.DivertAsync(MyCall, current_destination.destination, current_destination.reason);
						}
						// The method's task still completes only after the finally block sees the
						// call end.
						return true;
					}
				}

				// Reached when the DN is not an IVR or its routing destination is Reject.
				using (var rpc = new RPCParameters { { "sip_dialogue_id", MyCall["sip_dialog_set_id"] }, { "method", "proceed" } })
				{
					await CallControlAPI.ServiceCallAsync(MyCall.DN, rpc);
				}
			}
			catch (OperationFailed ex)
			{
				MyCall.Error($"Terminating call. Redirect opration failed:\n{ex}");
				MyCall.Terminate();
			}
			catch (PBXIsNotConnected ex)
			{
				MyCall.Error($"Call control API is not available:\n{ex}");
				scriptCompleted = false;
				MyCall.Terminate();
			}
			catch(TaskCanceledException)
			{
				MyCall.Trace("Call was disconnected from IVR");
			}
			catch(CallTerminatedOnPlayingInitialPrompt)
			{
				MyCall.Trace("Call was disconnected from IVR");
				scriptCompleted = false;
			}
			catch (Exception ex)
			{
				MyCall.Error($"IVR failure:\n{ex}");
				scriptCompleted = false;
			}
			finally
			{
				try
				{
					MyCall.Info("Call from {0}({1}) finished with result={4}",
						MyCall.Caller?.CallerID, MyCall.Caller?.DN, MyCall.OnBehalfOf, MyCall.DN, lastresult?.ToString() ?? "terminated");
				}
				catch(Exception ex)
				{
					MyCall.Error($"IVRFlow finalize exception {ex}");
				}
				MyCall.Info("Waiting for the end of call");
				await completionSource.Task;
				MyCall.Info("Call has finished");
			}
			return scriptCompleted;
		}

		/// <summary>
		/// Signals that the call ended during the prompt wait, so its catch logs a disconnect
		/// instead of an IVR failure.
		/// </summary>
		private class CallTerminatedOnPlayingInitialPrompt : PhoneSystemException
		{
			public CallTerminatedOnPlayingInitialPrompt() : base("Call was terminated when playing initial prompt")
			{}
		}
	}
}
