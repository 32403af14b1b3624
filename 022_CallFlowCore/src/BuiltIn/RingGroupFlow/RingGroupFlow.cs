/*
 * Routes a call that arrives at a ring group. If the group's time-based routing names a
 * destination other than Reject, the call goes there, optionally after a prompt, and the script
 * returns false. Otherwise RoutingRequests builds one request per eligible extension member.
 * StartAsync either rings them one after another (Hunt) or starts them together (Simultaneous),
 * folded into a single task. When that task fails, the call is diverted to the group's no-answer
 * destination with reasonForNA, which the ring continuations may switch to UserBusy before the
 * final continuation reads it.
 */
using System;
using System.Linq;
using CallFlow;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlowCore.BuiltIn.RingGroupFlow
{
	public class RingGroupFlow : CallFlow.ScriptBase<RingGroupFlow>
	{
		private const string nameSeparator = ":";

		/// <summary>
		/// Keeps only members that are extensions and whose active profile exists and allows ring
		/// group calls; that profile is the override when one is active and set, otherwise the
		/// current one. When forwarding for a connecting call resolves to an external number and
		/// ALLOWFWDTOEXTFROMGRP is "1", the request targets that number; every other case targets
		/// the member itself with To set to Reject. Each request times out after the group's ring
		/// time.
		/// </summary>
		RouteRequest[] RoutingRequests(RingGroup rg, string callerID, DN sourceDN)
		{
			var pbx = MyCall.PS as SOLLAVEX.Configuration.PhoneSystem;
			var rgTimeout = TimeSpan.FromSeconds(rg.RingTime);
			bool allowForwardingToExternalNumbers = pbx.GetParameterValue("ALLOWFWDTOEXTFROMGRP") == "1";
			return rg.Members.
				Select(x => x as Extension).
				Where(x => x != null).
				Select(x => new
				{
					dn = x,
					profile = x.IsOverrideActiveNow ?
						x.CurrentProfileOverride ?? x.CurrentProfile :
						x.CurrentProfile
				}).
				Where(x => !(x.profile?.DisableRingGroupCalls ?? true)).
				Select(x =>
				{
					// Declared inside the lambda so every member passes Now fresh default values,
					// not those a previous member's call left behind.
					DateTime now = default;
					TimeZoneInfo timeZone = default;
					GroupHoursMode hoursMode = default;
					var fwd = x.dn.CheckForwarding(CallFlow.CommonRoutingExtensions.Now(x.dn, out now, out timeZone, out hoursMode), RuleConditionType.ConnectingCall, callerID, sourceDN);
					var request = new RouteRequest()
					{
						RouteTarget = (fwd == null) ?
						new DestinationStruct(x.dn) { To = DestinationType.Reject } :
						(fwd.To==DestinationType.ExternalNumber)?
							(allowForwardingToExternalNumbers ? new DestinationStruct(fwd) : new DestinationStruct(x.dn) { To = DestinationType.Reject } ) :
							new DestinationStruct(x.dn) { To = DestinationType.Reject },
						TimeOut = rgTimeout,
					};
					// Only external-number targets carry an owner, so traces show an empty
					// OnBehalfOf for members rung directly.
					if (request.RouteTarget.To == DestinationType.ExternalNumber) request.OnBehalfOf = x.dn.Number;
					request.Reason = CallControlAPI.DivertReason.NoAnswer;
					return request;
				}).
				Where(x => x.RouteTarget.To==DestinationType.Reject || x.RouteTarget.To==DestinationType.ExternalNumber && allowForwardingToExternalNumbers).
				ToArray();
		}

		public override async Task<bool> StartAsync()
		{
			CallControlResult lastresult = null;
			bool scriptCompleted = false;

			try
			{
				if (MyCall.DN is RingGroup rg)
				{
					var current_destination = rg.GetTimeBasedRoutingInfo();
					MyCall.Info($"Proceed to:\n{current_destination}");
					if (current_destination.destination.To!=DestinationType.Reject)
					{
						if (current_destination.prompt_enabled)
						{
							// Only PlayPrompt depends on AssureMedia completing; the later
							// continuations have no condition, so background audio and
							// RouteToAsync still run if media setup or the prompt fails or is
							// cancelled.
							lastresult = await MyCall.AssureMedia().
								ContinueWith(_ => MyCall.PlayPrompt(default, ["Empty.wav", current_destination.prompt], CallFlow.PlayPromptOptions.DontInterruptable), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap().
								ContinueWith(_ =>MyCall.SetBackgroundAudio(true, ["USProgresstone.wav"])).
								ContinueWith(_ => CallControlAPI.RouteToAsync(MyCall, current_destination.destination, 180, current_destination.reason)).Unwrap();
						}
						else lastresult = await CallControlAPI.DivertAsync(MyCall, current_destination.destination, current_destination.reason);
						// Returns false even though the call was routed, leaving scriptCompleted
						// unset; the finally block still logs lastresult.
						return false;
					}

					var requests = RoutingRequests(rg, MyCall.Caller.CallerID, MyCall.Caller.DN);
					MyCall.Trace("Request for {0}.{1} with timeout of {2} over extensions:\n{3}", rg, rg.RingStrategy, rg.RingTime, string.Join("\n", requests.Select(x=> $"{x.RouteTarget}({x.OnBehalfOf})")));

					var routingTask = default(Task<CallControlResult>);
					// Starts as ForwardReject and is switched to UserBusy by the ring
					// continuations when a member reports SIP_TEMP_UNAVAIL.
					var reasonForNA = CallControlAPI.DivertReason.ForwardReject;

					switch (rg.RingStrategy)
					{
						case StrategyType.Hunt:
							{
								// Each request after the first is appended as a continuation, so a
								// member is rung only after the previous one ends, and each
								// continuation routes its own r. A success passes to the end and
								// skips the rest. An OperationFailed fault moves on unless its
								// reason is SIP_REDIRECT, SIP_AUTH or SIP_FWD_STEP_NOT_ALLOWED;
								// other faults become a cancelled task. Example: A busy, B
								// answers: reasonForNA becomes UserBusy and C is never rung.
								foreach (var r in requests)
								{
									if (routingTask== null)
									{
										MyCall.Trace("Calling {0} (on behalf of '{1}') until {2}", r.RouteTarget, r.OnBehalfOf, DateTime.Now + r.TimeOut);
										routingTask = CallControlAPI.RouteToAsync(MyCall, r);
									}
									else routingTask = routingTask.ContinueWith(x =>
									{
										if (x.IsFaulted)
										{
											if (x.Exception?.InnerException is OperationFailed opFailed
											   && opFailed.TheResult?.Reason != CallControlResult.ReasonOfFailure.SIP_REDIRECT
											   && opFailed.TheResult?.Reason != CallControlResult.ReasonOfFailure.SIP_AUTH
											   && opFailed.TheResult?.Reason != CallControlResult.ReasonOfFailure.SIP_FWD_STEP_NOT_ALLOWED)
											{
												if (opFailed.TheResult?.Reason == CallControlResult.ReasonOfFailure.SIP_TEMP_UNAVAIL) reasonForNA = CallControlAPI.DivertReason.UserBusy;
												MyCall.Trace("Calling {0} (on behalf of '{1}') until {2}", r.RouteTarget, r.OnBehalfOf, DateTime.Now + r.TimeOut);
												return CallControlAPI.RouteToAsync(MyCall, r);
											}
											return Task.FromCanceled<CallControlResult>(new System.Threading.CancellationToken(true));
										}
										if (x.IsCanceled)
											return Task.FromCanceled<CallControlResult>(new System.Threading.CancellationToken(true));
										return Task.FromResult(x.Result);
									}).Unwrap();
								}
								// With no eligible members the faulted task is diverted by the
								// final continuation with ForwardReject.
								if (routingTask == null)
									routingTask = Task.FromException<CallControlResult>(new Exception("No destinations"));
							}
							break;
						  
						case StrategyType.Simultaneous:
							{
								var tasks = requests
									.Select(r => { MyCall.Trace("Calling {0} (on behalf of '{1}') until {2}", r.RouteTarget, r.OnBehalfOf, DateTime.Now + r.TimeOut); return CallControlAPI.RouteToAsync(MyCall, r); })
									.ToArray();
								if (tasks.Length > 0)
								{
									routingTask = Task.WhenAll(tasks).
										ContinueWith(x => 
										{
											// The result comes from the first successful task in
											// member order, not finishing order, since WhenAll has
											// already waited for all of them.
											var result=tasks.FirstOrDefault(x => x.IsCompletedSuccessfully)?.Result;

											//Set na reason to busy if at least one destination is busy
											if (result == null)
											{
												// Example: A and B fail with SIP_TEMP_UNAVAIL, C
												// fails for another reason: reasonForNA becomes
												// UserBusy, but the task is cancelled, so no divert
												// happens. Only when every member is temporarily
												// unavailable does the task fault and divert with
												// UserBusy.
												if (tasks.Any(x => x.IsFaulted
														&& x.Exception?.InnerException is OperationFailed opFailed
														&& opFailed.TheResult?.Reason == CallControlResult.ReasonOfFailure.SIP_TEMP_UNAVAIL))
												{
													reasonForNA = CallControlAPI.DivertReason.UserBusy;
												}
											}

											//Exit with task cancelled if no call can be routed because of DND settings
											if (result == null && 
												!tasks.All(x => x.IsFaulted 
															&& x.Exception?.InnerException is OperationFailed opFailed 
															&& opFailed.TheResult?.Reason == CallControlResult.ReasonOfFailure.SIP_TEMP_UNAVAIL))
												return Task.FromCanceled<CallControlResult>(new System.Threading.CancellationToken(true));

											if (result!=null) return Task.FromResult(result);

											return Task.FromException<CallControlResult>(new Exception());
										}).Unwrap();
								}
								else routingTask = Task.FromException<CallControlResult>(new Exception("No destinations"));
							}
							break;
						  

						  default:
							// Faults with NotSupportedException, which the final continuation
							// rethrows rather than diverting.
							routingTask = Task.FromException<CallControlResult>(new NotSupportedException($"RingGroup '{rg.RingStrategy}' is not supported"));
							break;
					}

					// Any fault except NotSupportedException, including "No destinations" and an
					// all-busy simultaneous ring, diverts to rg.ForwardNoAnswer; cancellation
					// stays cancelled and ends in the TaskCanceledException catch.
					lastresult = await routingTask.ContinueWith(x =>
					{
						if (x.IsFaulted)
						{
							if(x.Exception?.InnerException is NotSupportedException)
								return Task.FromException<CallControlResult>(x.Exception.InnerException);
							
							MyCall.Trace("Rerouting to N/A destination {0} with reason {1}", new DestinationStruct(rg.ForwardNoAnswer), reasonForNA);
							return CallControlAPI.DivertAsync(MyCall, rg.ForwardNoAnswer, reasonForNA);
						}
						if (x.IsCanceled)
							return Task.FromCanceled<CallControlResult>(new System.Threading.CancellationToken(true));

						return Task.FromResult(x.Result);
					}).Unwrap();

					// Reached only when the awaited chain yields a result, whether from a member
					// or from the no-answer divert.
					scriptCompleted = true;
				}
			}
			catch(SOLLAVEX.PBXAPI.PBXIsNotConnected ex)
			{
				MyCall.Error($"Route failed:\n{ex}");
			}
			catch (SOLLAVEX.PBXAPI.OperationFailed ex)
			{
				MyCall.Error($"Route failed:\n{ex.TheResult}");
			}
			catch (AggregateException ex)
			{
				MyCall.Error($"Route failed:\n{ex.InnerException}");
			}
			catch (TaskCanceledException)
			{
				MyCall.Error($"Routing cancelled due to call termination or redirection");
			}
			catch (Exception ex)
			{
				MyCall.Error($"Route failed:\n{ex}");
			}
			finally
			{
				try
				{
					MyCall.Info("Call routing from {0}({1}) to {2} ended with result:\n{3}",
						MyCall?.Caller?.DN, MyCall?.Caller?.CallerID, MyCall?.DN, lastresult?.ToString() ?? "None");
				}catch(Exception ex)
				{
					MyCall.Error($"RingGroupFlow finalize exception {ex}");
				}
			}
			return scriptCompleted;
		}
	}
}
