/*
 * Runs several sequence containers as concurrent branches and merges their outcomes into one
 * result for the surrounding flow. Start launches every branch and stores its task in a slot list
 * that runs parallel to containerList. GetResultFromParallelExecution then waits until some branch
 * asks to wait or exit, or until all branches finish. Digits, prompt completion, transfer failures
 * and timeouts go only to the first branch, while make-call results and call termination go to
 * every branch whose slot is empty. The slots and the collected exceptions persist between events,
 * so after a Wait, branches that are still running stay in their slots for the next event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class ParallelExecutionComponent : AbsComponent
    {
        private readonly List<SequenceContainerComponent> containerList = new List<SequenceContainerComponent>();

        /// <summary>
        /// One slot per container at the same index. A slot holds the branch's in-flight task, or
        /// null once that task has been harvested and the branch is idle.
        /// </summary>
        private readonly List<Task<EventResults>> branchTaskList = new List<Task<EventResults>>();
        private readonly List<Exception> taskExceptionList = new List<Exception>();
        /// <summary>
        /// Branch 0 is the only one that receives call events, so the first container in
        /// ContainerList has to be the one that drives the call.
        /// </summary>
        private const int callRelatedBranchIndex = 0;

        public ParallelExecutionComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }

        public List<SequenceContainerComponent> ContainerList
        {
            get { return containerList; }
        }

        /// <summary>
        /// Slots and exceptions are cleared before the branches are reset, so no task or error from
        /// an earlier run carries into the next one.
        /// </summary>
        public override void ResetState()
        {
            branchTaskList.Clear();
            taskExceptionList.Clear();

            foreach (SequenceContainerComponent container in containerList)
            {
                container.ResetState();
            }
        }

        public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            // Slots are rebuilt from scratch, one per container in list order, which keeps slot i
            // matched to containerList[i].
            branchTaskList.Clear();
            taskExceptionList.Clear();

            for (int i = 0; i < containerList.Count; i++)
            {
                SequenceContainerComponent container = containerList[i];
                logFormatter.Trace($"Start executing parallel branch '{container.Name}'");
                branchTaskList.Add(container.Start(variableMap));
            }

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            branchTaskList.Clear();
            taskExceptionList.Clear();


            for (int i = 0; i < containerList.Count; i++)
            {
                SequenceContainerComponent container = containerList[i];
                logFormatter.Trace($"Start executing parallel branch '{container.Name}'");
                branchTaskList.Add(container.Start(timerManager, variableMap, tempWavFileManager, promptQueue));
            }

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        public override async Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            logFormatter.Trace($"OnDTMFReceived for branch '{containerList[callRelatedBranchIndex].Name}' - Digit: '{digit}'");

            // Only the call-related branch gets the digit. Its new task takes over slot 0, and the
            // other slots are left as they are.
            branchTaskList[callRelatedBranchIndex] = containerList[callRelatedBranchIndex].OnDTMFReceived(timerManager, variableMap, tempWavFileManager, promptQueue, digit);

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        public override async Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            logFormatter.Trace($"OnPromptPlayed for branch '{containerList[callRelatedBranchIndex].Name}'");

            branchTaskList[callRelatedBranchIndex] = containerList[callRelatedBranchIndex].OnPromptPlayed(timerManager, variableMap, tempWavFileManager, promptQueue);

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        public override async Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            logFormatter.Trace($"OnTransferFailed for branch '{containerList[callRelatedBranchIndex].Name}'");

            branchTaskList[callRelatedBranchIndex] = containerList[callRelatedBranchIndex].OnTransferFailed(timerManager, variableMap, tempWavFileManager, promptQueue);

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        public override async Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            // Every branch whose slot is null, meaning its last task has finished, receives the
            // result. Branches that are still running keep their task untouched.
            for (int branchIndex = 0; branchIndex < containerList.Count; branchIndex++)
            {
                if (branchTaskList[branchIndex] == null)
                {
                    SequenceContainerComponent container = containerList[branchIndex];
                    logFormatter.Trace($"OnMakeCallResult for branch '{container.Name}' - Result: '{result}'");
                    branchTaskList[branchIndex] = container.OnMakeCallResult(timerManager, variableMap, tempWavFileManager, promptQueue, result);
                }
            }

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        public override async Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            // As with make-call results, only branches with an empty slot are told the call ended.
            // Running branches keep their task.
            for (int branchIndex = 0; branchIndex < containerList.Count; branchIndex++)
            {
                if (branchTaskList[branchIndex] == null)
                {
                    SequenceContainerComponent container = containerList[branchIndex];
                    logFormatter.Trace($"OnCallTerminated for branch '{container.Name}'");
                    branchTaskList[branchIndex] = container.OnCallTerminated(timerManager, variableMap, tempWavFileManager, promptQueue);
                }
            }

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        public override async Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            logFormatter.Trace($"OnTimeout for branch '{containerList[callRelatedBranchIndex].Name}'");

            branchTaskList[callRelatedBranchIndex] = containerList[callRelatedBranchIndex].OnTimeout(timerManager, variableMap, tempWavFileManager, promptQueue, state);

            logFormatter.Trace("Start waiting for parallel execution result");

            return await GetResultFromParallelExecution();
        }

        /// <summary>
        /// Waits for at least one branch, then harvests every finished task: it nulls the slot,
        /// keeps any exceptions, and ranks results Exit above Wait above MoveToNextComponent. Null
        /// slots count as finished. For example, with three branches where branch 1 returns Wait,
        /// branch 2 returns MoveToNextComponent and branch 0 is still running, the result is Wait
        /// and slot 0 keeps its task.
        /// </summary>
        private async Task<EventResults> GetResultFromParallelExecution()
        {
            // Only non-null slots are awaited. If every slot is null, Task.WhenAny throws
            // ArgumentException.
            await Task.WhenAny(branchTaskList.Where(task => task != null));

            int numCompletedTasks = 0;
            EventResults definitiveResult = EventResults.MoveToNextComponent;

            for (int i = 0; i < branchTaskList.Count; i++)
            {
                Task<EventResults> currentTask = branchTaskList[i];

                if (currentTask == null)
                {
                    numCompletedTasks++;
                    continue;
                }

                if (currentTask.IsCompleted)
                {
                    numCompletedTasks++;
                    branchTaskList[i] = null;

                    // A faulted task has Exception set. Its errors are stored and only surface if
                    // the whole run ends without a Wait or Exit.
                    if (currentTask.Exception != null)
                    {
                        taskExceptionList.AddRange(currentTask.Exception.InnerExceptions);
                    }

                    // A faulted or canceled task has no Result to read, so only tasks that ran to
                    // completion vote on the outcome.
                    if (currentTask.Status == TaskStatus.RanToCompletion)
                    {
                        if (currentTask.Result == EventResults.Exit || (currentTask.Result == EventResults.Wait && definitiveResult != EventResults.Exit))
                        {
                            definitiveResult = currentTask.Result;
                        }
                    }
                }
            }

            // All branches are done and none asked to wait or exit, so the collected failures are
            // thrown together. If any branch returned Wait or Exit, the exceptions stay in the
            // list instead.
            if (numCompletedTasks == branchTaskList.Count && definitiveResult == EventResults.MoveToNextComponent && taskExceptionList.Count > 0)
            {
                throw new AggregateException(taskExceptionList);
            }

            // A branch is still running and nothing finished has asked to wait or exit, so the
            // method awaits again. Exceptions collected so far carry over into that pass.
            if (numCompletedTasks != branchTaskList.Count && definitiveResult == EventResults.MoveToNextComponent)
            {
                return await GetResultFromParallelExecution();
            }

            return definitiveResult;
        }
    }
}
