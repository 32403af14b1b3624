/*
 * Repeats a child sequence while a condition holds, in a flow where the children may pause to wait
 * for call events. Condition is tested only at the start of each pass. The flag
 * hasToEvaluateCondition records whether a pass is in progress; while it is false, events go
 * straight to the container without re-testing. When the container finishes a pass inside an event
 * handler, that handler sets the flag and calls Start to begin the next pass. Condition and
 * Container must be set before any entry point runs, or an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class LoopComponent : AbsComponent
    {
        #region Public properties
        /// <summary>
        /// Tested before each pass; a false result ends the loop with MoveToNextComponent.
        /// </summary>
        public BooleanExpressionHandler Condition { get; set; }

        /// <summary>
        /// Holds the inner steps. It is reset before each pass, so every pass starts from its first
        /// child.
        /// </summary>
        public SequenceContainerComponent Container { get; set; }
        #endregion
        #region Public methods

        public LoopComponent(string name, ICallflow callflow, ICall myCall, string logHeader) :
            base(name, callflow, myCall, logHeader)
        {
        }
        #endregion
        #region Private members

        /// <summary>
        /// True when the next entry should test Condition, meaning no pass is in progress. It is
        /// set false when the container returns anything other than MoveToNextComponent, so later
        /// events resume that pass instead of starting a new one.
        /// </summary>
        private bool hasToEvaluateCondition = true;

        /// <summary>
        /// Returns true to mean "go on into the container". When a pass is already in progress it
        /// returns true without calling Condition, so a condition that changed mid-pass does not
        /// cut the pass short. When Condition tests true it also resets the container, which is
        /// what makes a new pass start cleanly.
        /// </summary>
        private bool EvaluateCondition()
        {
            if (hasToEvaluateCondition)
            {
                logFormatter.Trace("Evaluating condition...");
                if (Condition())
                {
                    logFormatter.Trace("Condition evaluated to true, start executing inner components...");
                    Container.ResetState();
                    return true;
                }
                else
                {
                    logFormatter.Trace("Condition evaluated to false, exiting loop...");
                    return false;
                }
            }
            else
                return true;
        }
        #endregion
        #region Public overrides
        /// <summary>
        /// Restores a fresh run: the next entry tests Condition, and the container's own state is
        /// reset too.
        /// </summary>
        public override void ResetState()
        {
            hasToEvaluateCondition = true;
            Container.ResetState();
        }

        /// <summary>
        /// Single-argument form; it hands only the variable map to the container and otherwise runs
        /// the same pass loop as the overload below.
        /// </summary>
        public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            // Runs passes back to back as long as each one finishes at once. Example: Condition
            // gives true, true, false and the container never waits, so there are two passes and
            // then MoveToNextComponent. If the second pass returns Wait instead, the flag stays
            // false and Wait is returned; a later event resumes that pass.
            EventResults result;
            do
            {
                if (!EvaluateCondition())
                {
                    return EventResults.MoveToNextComponent;
                }
                logFormatter.Trace("Start executing loop inner components");
                result = await Container.Start(variableMap); // the container takes the control, starting from the first child

                // StartCondition has to be re-evaluated only if the container has finished
                hasToEvaluateCondition = (result == EventResults.MoveToNextComponent);
            }
            while (result == EventResults.MoveToNextComponent);
            return result;
        }

        /// <summary>
        /// Same pass loop as the single-argument Start, but it passes the timer, prompt queue and
        /// temp file manager down so inner steps can play prompts and wait for events.
        /// </summary>
        public override async Task<EventResults> Start(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            EventResults result;
            do
            {
                if (!EvaluateCondition())
                {
                    return EventResults.MoveToNextComponent;
                }
                logFormatter.Trace("Start executing loop inner components");
                result = await Container.Start(
                    timerManager,
                    variableMap,
                    tempWavFileManager,
                    promptQueue
                );

                // StartCondition has to be re-evaluated only if the container has finished
                hasToEvaluateCondition = (result == EventResults.MoveToNextComponent);
            }
            while (result == EventResults.MoveToNextComponent);
            return result;
        }

        public override async Task<EventResults> OnDTMFReceived(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            char digit
        )
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            // With a pass in progress this does not call Condition. It tests only when the loop
            // was idle, and a false result then ends the loop without giving the digit to the
            // container.
            if(!EvaluateCondition())
            {
                return EventResults.MoveToNextComponent;
            }
            logFormatter.Trace("OnDTMFReceived for loop, passing to inner components - Digit: '" + digit + "'");
            EventResults result = await Container.OnDTMFReceived(
                timerManager,
                variableMap,
                tempWavFileManager,
                promptQueue,
                digit
            );

            // The pass ended on this digit, so a new pass may begin. Start tests Condition and may
            // run further passes or end the loop.
            if (result == EventResults.MoveToNextComponent)
            {
                // StartCondition has to be re-evaluated because the container has finished
                hasToEvaluateCondition = true;
                return await Start(
                    timerManager,
                    variableMap,
                    tempWavFileManager,
                    promptQueue
                );
            }
            else
                return result;
        }

        public override async Task<EventResults> OnPromptPlayed(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            if(!EvaluateCondition())
            {
                return EventResults.MoveToNextComponent;
            }
            logFormatter.Trace("OnPromptPlayed for loop, passing to inner components");
            EventResults result = await Container.OnPromptPlayed(
                timerManager,
                variableMap,
                tempWavFileManager,
                promptQueue
            );

            // Same hand-off as for digits: a pass that finishes here leads straight into Start for
            // the next one.
            if (result == EventResults.MoveToNextComponent)
            {
                // StartCondition has to be re-evaluated because the container has finished
                hasToEvaluateCondition = true;
                return await Start(
                    timerManager,
                    variableMap,
                    tempWavFileManager,
                    promptQueue
                );
            }
            else
                return result;
        }

        public override async Task<EventResults> OnTransferFailed(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            if(!EvaluateCondition())
            {
                return EventResults.MoveToNextComponent;
            }
            logFormatter.Trace("OnTransferFailed for loop, passing to inner components");
            EventResults result = await Container.OnTransferFailed(
                timerManager,
                variableMap,
                tempWavFileManager,
                promptQueue
            );

            // A finished pass again restarts through Start, so a failed transfer inside the body
            // does not by itself leave the loop.
            if (result == EventResults.MoveToNextComponent)
            {
                // StartCondition has to be re-evaluated because the container has finished
                hasToEvaluateCondition = true;
                return await Start(
                    timerManager,
                    variableMap,
                    tempWavFileManager,
                    promptQueue
                );
            }
            else
                return result;
        }

        public override async Task<EventResults> OnMakeCallResult(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            bool result
        )
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            if(!EvaluateCondition())
            {
                return EventResults.MoveToNextComponent;
            }
            logFormatter.Trace("OnMakeCallResult for loop, passing to inner components - Result: '" + result + "'");
            EventResults res = await Container.OnMakeCallResult(
                timerManager,
                variableMap,
                tempWavFileManager,
                promptQueue,
                result
            );

            // res holds the container's answer because the name result is taken by the
            // call-outcome parameter.
            if (res == EventResults.MoveToNextComponent)
            {
                // StartCondition has to be re-evaluated because the container has finished
                hasToEvaluateCondition = true;
                return await Start(
                    timerManager,
                    variableMap,
                    tempWavFileManager,
                    promptQueue
                );
            }
            else
                return res;
        }

        public override async Task<EventResults> OnCallTerminated(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            if(!EvaluateCondition())
            {
                // It has to return MoveToNextComponent no matter what
                return EventResults.MoveToNextComponent;
            }
            logFormatter.Trace("OnCallTerminated for loop, passing to inner components");
            EventResults result = await Container.OnCallTerminated(
                timerManager,
                variableMap,
                tempWavFileManager,
                promptQueue
            );

            // Unlike the other handlers, a finished pass here does not start another one. Only the
            // flag is updated, so that a later entry would test Condition again.
            hasToEvaluateCondition = (result == EventResults.MoveToNextComponent);
            return result;
        }

        public override async Task<EventResults> OnTimeout(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            object state
        )
        {
            if (Condition == null)
            {
                throw new Exception("Condition not set at LoopComponent");
            }

            if (Container == null)
            {
                throw new Exception("Container not set at LoopComponent");
            }

            // Timers started by inner steps arrive here and are forwarded to the pass in progress;
            // a finished pass then continues through Start.
            if(!EvaluateCondition())
            {
                return EventResults.MoveToNextComponent;
            }
            logFormatter.Trace("OnTimeout for loop, passing to inner components");
            EventResults result = await Container.OnTimeout(
                timerManager,
                variableMap,
                tempWavFileManager,
                promptQueue,
                state
            );

            if (result == EventResults.MoveToNextComponent)
            {
                // StartCondition has to be re-evaluated because the container has finished
                hasToEvaluateCondition = true;
                return await Start(
                    timerManager,
                    variableMap,
                    tempWavFileManager,
                    promptQueue
                );
            }
            else
                return result;
        }
        #endregion
    }
}
