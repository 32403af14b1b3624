/*
 * Runs a list of child components one after another as a single component, forwarding each call
 * event to the child at currentComponentIndex. When a child returns MoveToNextComponent, the index
 * advances and the next child is started. After the last child the index wraps to 0 and
 * MoveToNextComponent is passed up to the parent. Any other result leaves the sequence at that
 * child, so later events go to it, and an Exit result also hangs up the call. Containers can be
 * nested, because each one is itself an AbsComponent.
 */
using System;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class SequenceContainerComponent : AbsComponent
    {
        /// <summary>
        /// Children in execution order. The property is get-only, so the list object is fixed while
        /// its contents can be changed.
        /// </summary>
        public List<AbsComponent> ComponentList { get; }

        /// <summary>
        /// Position of the child that receives the next event. Between calls it stays in 0 to
        /// Count-1, because it wraps to 0 when it reaches Count.
        /// </summary>
        private int currentComponentIndex;

        public SequenceContainerComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
            currentComponentIndex = 0;

            ComponentList = new List<AbsComponent>();
        }

        /// <summary>
        /// Only Exit triggers a hang-up; the result is still returned unchanged to the caller.
        /// </summary>
        private void CheckExitCondition(EventResults eventResult)
        {
            if (eventResult == EventResults.Exit)
            {
                //Check if it is a terminate call event
                logFormatter.Trace("Exiting Callflow, disconnecting call...");

                //Hangup the call
                myCall.Terminate();
            }
        }

        /// <summary>
        /// Resets the index and every child, so nested containers also start again from their first
        /// child.
        /// </summary>
        public override void ResetState()
        {
            //reset internal state
            currentComponentIndex = 0;

            //reset state of all inner components
            foreach (var component in ComponentList)
            {
                component.ResetState();
            }
        }

        /// <summary>
        /// Loops the same way as the call-based overload, but returns the child's result without
        /// the Exit hang-up check.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container
                return EventResults.MoveToNextComponent;
            }

            EventResults eventResult;
            do
            {
                // Starts from the current index rather than 0, so a later call resumes at the
                // child where the sequence last stopped.
                AbsComponent componentToExecute = ComponentList[currentComponentIndex];

                logFormatter.Trace("Start executing component '" + componentToExecute.Name + "'");

                eventResult = await componentToExecute.Start(variableMap);

                // For example, with 3 children at index 2, MoveToNextComponent makes the index 3,
                // equal to Count. The index wraps to 0 and the container itself reports
                // MoveToNextComponent.
                if (eventResult == EventResults.MoveToNextComponent)
                {
                    //Increment the index of the component to execute
                    if (++currentComponentIndex == this.ComponentList.Count)
                    {
                        //Reset for the next execution of this callflow
                        currentComponentIndex = 0;
                        return eventResult;
                    }
                }
            } while (eventResult == EventResults.MoveToNextComponent);

            return eventResult;
        }

        public override async System.Threading.Tasks.Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container
                return EventResults.MoveToNextComponent;
            }

            EventResults eventResult;
            do
            {
                AbsComponent componentToExecute = ComponentList[currentComponentIndex];

                logFormatter.Trace("Start executing component '" + componentToExecute.Name + "'");

                // Children that finish at once by returning MoveToNextComponent from Start are
                // chained in this loop. The first child that returns Wait or any other result
                // stays current and ends the loop.
                eventResult = await componentToExecute.Start(timerManager, variableMap, tempWavFileManager, promptQueue);

                if (eventResult == EventResults.MoveToNextComponent)
                {
                    //Increment the index of the component to execute
                    if (++currentComponentIndex == this.ComponentList.Count)
                    {
                        //Reset for the next execution of this callflow
                        currentComponentIndex = 0;
                        return eventResult;
                    }
                }
            } while (eventResult == EventResults.MoveToNextComponent);

            // Reached only when a child returned something other than MoveToNextComponent, so the
            // Exit check applies to that child's result.
            CheckExitCondition(eventResult);

            return eventResult;
        }

        /// <summary>
        /// All event handlers share this pattern. They forward the event to the current child, and
        /// if it finished, they advance and call Start, which begins the next child at the new
        /// index and may run several children in a row.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container
                return EventResults.MoveToNextComponent;
            }

            // Valid because the empty check above and the wrap to 0 keep the index below Count,
            // provided the list is not shrunk between events.
            AbsComponent componentToExecute = ComponentList[currentComponentIndex];

            logFormatter.Trace("OnDTMFReceived for component '" + componentToExecute.Name + "' - Digit: '" + digit + "'");

            var eventResult = await componentToExecute.OnDTMFReceived(timerManager, variableMap, tempWavFileManager, promptQueue, digit);
            if (eventResult == EventResults.MoveToNextComponent)
            {
                //Increment the index of the component to execute
                if (++currentComponentIndex == this.ComponentList.Count)
                {
                    //Reset for the next execution of this callflow
                    currentComponentIndex = 0;
                    return eventResult;
                }

                //Start the next component
                return await Start(timerManager, variableMap, tempWavFileManager, promptQueue);
            }

            CheckExitCondition(eventResult);

            return eventResult;
        }

        public override async System.Threading.Tasks.Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container
                return EventResults.MoveToNextComponent;
            }

            AbsComponent componentToExecute = ComponentList[currentComponentIndex];

            logFormatter.Trace("OnPromptPlayed for component '" + componentToExecute.Name + "'");

            // A child that keeps playing prompts returns Wait and stays current; a child that
            // finished returns MoveToNextComponent and the next child starts.
            var eventResult = await componentToExecute.OnPromptPlayed(timerManager, variableMap, tempWavFileManager, promptQueue);
            if (eventResult == EventResults.MoveToNextComponent)
            {
                //Increment the index of the component to execute
                if (++currentComponentIndex == this.ComponentList.Count)
                {
                    //Reset for the next execution of this callflow
                    currentComponentIndex = 0;
                    return eventResult;
                }

                //Start the next component
                return await Start(timerManager, variableMap, tempWavFileManager, promptQueue);
            }

            CheckExitCondition(eventResult);

            return eventResult;
        }

        public override async System.Threading.Tasks.Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container
                return EventResults.MoveToNextComponent;
            }

            AbsComponent componentToExecute = ComponentList[currentComponentIndex];

            logFormatter.Trace("OnTransferFailed for component '" + componentToExecute.Name + "'");

            // The child decides whether a failed transfer ends its step; with Wait it simply stays
            // current.
            var eventResult = await componentToExecute.OnTransferFailed(timerManager, variableMap, tempWavFileManager, promptQueue);
            if (eventResult == EventResults.MoveToNextComponent)
            {
                //Increment the index of the component to execute
                if (++currentComponentIndex == this.ComponentList.Count)
                {
                    //Reset for the next execution of this callflow
                    currentComponentIndex = 0;
                    return eventResult;
                }

                //Start the next component
                return await Start(timerManager, variableMap, tempWavFileManager, promptQueue);
            }

            CheckExitCondition(eventResult);

            return eventResult;
        }

        public override async Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container
                return EventResults.MoveToNextComponent;
            }

            AbsComponent componentToExecute = ComponentList[currentComponentIndex];

            logFormatter.Trace("OnMakeCallResult for component '" + componentToExecute.Name + "' - Result: '" + result + "'");

            // Forwarded like the other events; a child that ignores the result keeps Wait and
            // stays current.
            var eventResult = await componentToExecute.OnMakeCallResult(timerManager, variableMap, tempWavFileManager, promptQueue, result);
            if (eventResult == EventResults.MoveToNextComponent)
            {
                //Increment the index of the component to execute
                if (++currentComponentIndex == this.ComponentList.Count)
                {
                    //Reset for the next execution of this callflow
                    currentComponentIndex = 0;
                    return eventResult;
                }

                //Start the next component
                return await Start(timerManager, variableMap, tempWavFileManager, promptQueue);
            }

            CheckExitCondition(eventResult);

            return eventResult;
        }

        /// <summary>
        /// A hang-up goes only to the current child, whatever that child returns, and the index is
        /// not advanced. The container always answers MoveToNextComponent so the event continues
        /// past it, even when the list is empty.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container but we need to pass the event to any other component
            }
            else
            {
                AbsComponent componentToExecute = ComponentList[currentComponentIndex];

                logFormatter.Trace("OnCallTerminated for component '" + componentToExecute.Name + "'");

                await componentToExecute.OnCallTerminated(timerManager, variableMap, tempWavFileManager, promptQueue);
            }

            //Pass event to the next component
            return EventResults.MoveToNextComponent;
        }

        public override async System.Threading.Tasks.Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            if (ComponentList.Count == 0)
            {
                logFormatter.Trace("No inner components, moving to the next component...");

                //There are no components inside the Sequence container but we need to pass the event to any other component
                return EventResults.MoveToNextComponent;
            }

            AbsComponent componentToExecute = ComponentList[currentComponentIndex];

            logFormatter.Trace("OnTimeout for component '" + componentToExecute.Name + "'");

            // With the record components, a timeout ends the recording and returns
            // MoveToNextComponent, which starts the next child or finishes the sequence.
            var eventResult = await componentToExecute.OnTimeout(timerManager, variableMap, tempWavFileManager, promptQueue, state);
            if (eventResult == EventResults.MoveToNextComponent)
            {
                //Increment the index of the component to execute
                if (++currentComponentIndex == this.ComponentList.Count)
                {
                    //Reset for the next execution of this callflow
                    currentComponentIndex = 0;
                    return eventResult;
                }

                //Start the next component
                return await Start(timerManager, variableMap, tempWavFileManager, promptQueue);
            }

            // A child that returned Exit from its timeout causes the hang-up here before the
            // result goes up.
            CheckExitCondition(eventResult);

            return eventResult;
        }
    }
}
