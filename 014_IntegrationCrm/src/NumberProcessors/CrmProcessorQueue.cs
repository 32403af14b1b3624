/*
 * Runs CRM lookups in the background through a bounded buffer that holds at most 256 pending jobs.
 * The constructor starts ProcessNumbers, which takes all buffered jobs at once and runs each batch
 * with a concurrency limit from the default template before taking the next batch. Create wraps a
 * processing task into a chain function that queues the lookup when a processor is configured.
 * Stop closes the buffer, so the loop ends once the buffer is empty.
 */
using System;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using Integration.Crm.Storing;

namespace Integration.Crm.NumberProcessors
{
    using System.Threading.Tasks;
    
    internal class CrmProcessorQueue
    {
        private const int CrmProcessorQueueCapacity = 256;

        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<CrmProcessorQueue> logger;

        private readonly ICrmProcessorFactory _crmProcessor;
        private readonly BufferBlock<Func<Task>> _source;

        public CrmProcessorQueue(
            ILoggerFactory loggerFactory,
            ILogger<CrmProcessorQueue> logger,
            ICrmProcessorFactory crmProcessor)
        {
            this.loggerFactory = loggerFactory;
            this.logger = logger;
            this._crmProcessor = crmProcessor;
            _source = new BufferBlock<Func<Task>>(
                new DataflowBlockOptions { BoundedCapacity = CrmProcessorQueueCapacity });

            // Started once and never awaited. The loop runs until Stop completes the buffer.
            _ = ProcessNumbers();
        }

        private async Task ProcessNumbers()
        {
            while (await _source.OutputAvailableAsync())
                if (_source.TryReceiveAll(out var items))
                {
                    // Read for every batch, so a template change takes effect from the next batch.
                    // If any part of the chain is missing, the limit is 2.
                    var maxDegreeOfConcurrency = _crmProcessor.Default?.Template?.ConnectionOptions?.MaxCouncurrentRequests ?? 2;
                    logger.LogInformation("CRM: maxConcurrency={MaxConcurrency}", maxDegreeOfConcurrency);
                    // Awaiting the whole batch means no new jobs start until every job in this
                    // batch has finished.
                    await Util.RunWithMaxDegreeOfConcurrency(maxDegreeOfConcurrency, items);
                }
        }

        internal async Task Stop()
        {
            _source.Complete();
            // Completion finishes only after the loop has taken the remaining buffered jobs.
            await _source.Completion;
        }

        internal NumberProcessorFunc Create(ProcessingTask processingTask, DN dn, NumberProcessorFunc next)
        {
            // The processor is chosen when the chain is built, not when the job runs.
            var processorWrapper = _crmProcessor.Default;

                if (processorWrapper?.Processor != null)
                    return (processed, localMatches, name, data) =>
                    {
                        logger.LogInformation("CRM: Synchronize(...) called");
                        var processor = new CrmNumberProcessor(loggerFactory.CreateLogger<CrmNumberProcessor>(), processorWrapper, processingTask);
                        // Post fails when 256 jobs are already waiting or after Stop. Then next
                        // runs at once with the original values, so the chain still ends.
                        if (!_source.Post(() =>
                                processor.DoSynchronize(processed, localMatches, next)))
                        {
                            logger.LogTrace(
                                "CRM: Discarded number processing due to queue capacity or service stop");
                            next(processed, localMatches, name, data);
                        }
                    };
            
            // Returning next itself lets ProcessorChainFactory detect, by reference, that no CRM
            // step was added.
            return next;
        }
    }
}
