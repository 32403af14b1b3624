/*
 * Routes a call that enters a group and returns whether routing finished without an exception. It
 * starts from the group's time-based routing info and swaps in the custom prompt, operator and
 * override reason while the custom redirect mode is active. It may play the prompt and then a
 * progress tone before routing. Each kind of failure is logged in its own way, and the outcome is
 * always logged at the end.
 */
using CallFlow;
using System;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlowCore.BuiltIn.GroupEntrance
{
    public class GroupEntrance : ScriptBase<GroupEntrance>
    {
        public async override Task<bool> StartAsync()
        {
            Group g = MyCall.DN.Clone() as Group;
            var route_info = g.GetTimeBasedRoutingInfo();
            // The override applies only while the mode flag is set and the current time is before
            // the expiry, which is read as local time.
            if (g.CurrentGroupHours.HasFlag(GroupHoursMode.CustomPromptAndRedirect) && route_info.now < DateTime.SpecifyKind(g.OverrideExpiresAt, DateTimeKind.Local))
            {
                route_info.prompt = g.CustomPrompt;
                route_info.prompt_enabled = !g.DisableCustomPrompt;
                route_info.destination = g.CustomOperator;
                route_info.reason = CallControlAPI.DivertReason.DivertOverride;
            }
            MyCall.Info($"Incoming call to {MyCall.DN} is redirected using: \n{route_info}");
            CallControlResult lastresult = null;
            bool scriptCompleted = false;
            try
            {
                // Routing waits for the prompt stage, and the tone step runs whatever the prompt's
                // outcome. If an OnlyOnRanToCompletion step is skipped, the chain is cancelled and
                // the await throws TaskCanceledException.
                lastresult = await (
                    (route_info.prompt_enabled && !string.IsNullOrEmpty(route_info.prompt) ? MyCall.AssureMedia().ContinueWith(t => MyCall.PlayPrompt(null, new string[] { "Empty.wav", route_info.prompt }, PlayPromptOptions.ExitOnDTMF), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap().ContinueWith((t) => { MyCall.SetBackgroundAudio(true, new string[] { "USProgresstone.wav" }); return true; }) : Task.FromResult(true)).
                    ContinueWith(t => CallControlAPI.RouteToAsync(MyCall, route_info.destination, 180, route_info.reason), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap()
                    );
                // This is reached only when routing returned without throwing, so every catch path
                // leaves the result false.
                scriptCompleted = true;
            }
            catch (PBXIsNotConnected ex)
            {
                MyCall.Error($"Group route failed:\n{ex}");
            }
            catch (OperationFailed e)
            {
                MyCall.Error($"Group route failed:\n{e.TheResult}");
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception is logged.
                MyCall.Error($"Group route failed:\n{ex.InnerException}");
            }
            catch (TaskCanceledException)
            {
                MyCall.Error("Group routing cancelled due to call termination or redirection");
            }
            catch (Exception ex)
            {
                MyCall.Error($"Group route failed:\n{ex}");
            }
            finally
            {
                try
                {
                    // The null-conditional operators let this line log even without caller
                    // details, and "None" marks that routing produced no result.
                    MyCall.Info("Group call routing from {0}({1}) to {2} ended with result:\n{3}",
                        MyCall?.Caller?.DN, MyCall?.Caller?.CallerID, MyCall?.DN, lastresult?.ToString() ?? "None");
                }
                catch (Exception ex)
                {
                    MyCall.Error($"CommonGroupFlow finalize exception {ex}");
                }
            }
            return scriptCompleted;

        }
    }
}
