/*
 * Queues hotfix jobs and runs them one at a time, awaiting each before the next.
 */
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;


namespace ProductUpdater.Services
{
    internal class HotfixPipeline
    {
        /// <summary>
        /// A job that throws faults the block, and the block then accepts no further jobs.
        /// </summary>
        public ActionBlock<Func<Task>> Execute = new ActionBlock<Func<Task>>(action => action());
    }
}
