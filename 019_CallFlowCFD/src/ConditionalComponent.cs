/*
 * Implements an if / else-if step. Condition handlers are tried in list order, and the first one
 * that returns true picks the sequence container at the same index; every later event is then
 * forwarded to that container. The chosen index is kept in selectedBranch across events, so once a
 * branch is found its conditions are not evaluated again. ResetState clears it and resets each
 * container for the next run. When no condition holds, each event returns MoveToNextComponent and
 * the flow skips the whole block.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class ConditionalComponent : AbsComponent
    {
        /// <summary>
        /// -1 means no branch has been chosen yet; otherwise it is an index into both ConditionList
        /// and ContainerList.
        /// </summary>
        int selectedBranch = -1;

        /// <summary>
        /// Paired by index with ContainerList: condition i selects container i. ContainerList must
        /// hold at least as many entries as ConditionList, because the trace line reads
        /// ContainerList[i] before condition i is evaluated.
        /// </summary>
        public List<BooleanExpressionHandler> ConditionList { get; } = new();

        /// <summary>
        /// Containers beyond the last condition can never be selected.
        /// </summary>
        public List<SequenceContainerComponent> ContainerList { get; } = new();

        #region private methods

        private void SelectBranch()
        {
            // Skipped once a branch is chosen, so conditions don't run again on later events and
            // the branch can't change mid-run. While nothing has matched, each event evaluates
            // every condition again.
            if (selectedBranch == -1)
            {
                // Example: with conditions returning false, true, true, index 0 is logged and
                // skipped, index 1 is selected and the loop stops, so the third condition is never
                // called.
                for (int i = 0; i < ConditionList.Count; i++)
                {
                    logFormatter.Trace("Evaluating condition for branch '" + ContainerList[i].Name + "'");
                    if (ConditionList[i]() == true)
                    {
                        logFormatter.Trace("Condition evaluated to true for branch '" + ContainerList[i].Name + "', executing inner components");
                        selectedBranch = i;
                        break;
                    }
                    else
                    {
                        logFormatter.Trace("Condition evaluated to false for branch '" + ContainerList[i].Name + "', skipping branch");
                    }
                }
            }
        }

        #endregion

        public ConditionalComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }

        /// <summary>
        /// Must run before the component is reused; otherwise the previous run's branch stays
        /// selected and the conditions are not evaluated again.
        /// </summary>
        public override void ResetState()
        {
            selectedBranch = -1;
            foreach (SequenceContainerComponent container in ContainerList)
                container.ResetState();
        }

        public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            SelectBranch();

            // -1 here means every condition returned false or ConditionList is empty.
            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }
            else
            {
                logFormatter.Trace("Start executing branch '" + ContainerList[selectedBranch].Name + "'");
                // The container's result is passed straight up, so the container decides when the
                // flow leaves this block.
                return await ContainerList[selectedBranch].Start(variableMap);
            }
        }

        public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            SelectBranch();

            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }
            else
            {
                logFormatter.Trace("Start executing branch '" + ContainerList[selectedBranch].Name + "'");
                return await ContainerList[selectedBranch].Start(timerManager, variableMap, tempWavFileManager, promptQueue);
            }
        }

        /// <summary>
        /// Each event handler calls SelectBranch as well, so a branch is picked even if this event
        /// is the first to arrive after a reset.
        /// </summary>
        public override async Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            SelectBranch();

            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }
            else
            {
                logFormatter.Trace("OnDTMFReceived for branch '" + ContainerList[selectedBranch].Name + "' - Digit: '" + digit + "'");
                return await ContainerList[selectedBranch].OnDTMFReceived(timerManager, variableMap, tempWavFileManager, promptQueue, digit);
            }
        }

        public override async Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            SelectBranch();

            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }
            else
            {
                logFormatter.Trace("OnPromptPlayed for branch '" + ContainerList[selectedBranch].Name + "'");
                return await ContainerList[selectedBranch].OnPromptPlayed(timerManager, variableMap, tempWavFileManager, promptQueue);
            }
        }

        public override async Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            SelectBranch();

            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }
            else
            {
                logFormatter.Trace("OnTransferFailed for branch '" + ContainerList[selectedBranch].Name + "'");
                return await ContainerList[selectedBranch].OnTransferFailed(timerManager, variableMap, tempWavFileManager, promptQueue);
            }
        }

        public override async Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            SelectBranch();

            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }

            logFormatter.Trace("OnMakeCallResult for branch '" + ContainerList[selectedBranch].Name + "' - Result: '" + result + "'");
            return await ContainerList[selectedBranch].OnMakeCallResult(timerManager, variableMap, tempWavFileManager, promptQueue, result);
        }

        /// <summary>
        /// Termination is forwarded too, so the selected branch can react to the call ending; with
        /// no selected branch the flow just moves on.
        /// </summary>
        public override async Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            SelectBranch();

            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }
            else
            {
                logFormatter.Trace("OnCallTerminated for branch '" + ContainerList[selectedBranch].Name + "'");
                return await ContainerList[selectedBranch].OnCallTerminated(timerManager, variableMap, tempWavFileManager, promptQueue);
            }
        }

        public override async Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            SelectBranch();

            if (selectedBranch == -1)
            {
                logFormatter.Trace("No branch met the condition, moving to the next component");
                return EventResults.MoveToNextComponent;
            }
            else
            {
                logFormatter.Trace("OnTimeout for branch '" + ContainerList[selectedBranch].Name + "'");
                return await ContainerList[selectedBranch].OnTimeout(timerManager, variableMap, tempWavFileManager, promptQueue, state);
            }
        }
    }
}
