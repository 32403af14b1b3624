/*
 * Runs background jobs keyed by an id so at most one job per id runs at a time. TryStart reserves
 * the id under a lock, starts the job on the thread pool and returns at once. The id is freed when
 * the job ends, whether it succeeded or threw.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace XAPI.Services
{
	public class LongRunningOperations : ILongRunningOperations
	{
		private readonly ILogger<LongRunningOperations> _logger;
		private readonly HashSet<string> operations;

		public LongRunningOperations(ILogger<LongRunningOperations> logger)
		{
			_logger = logger;
			operations = new HashSet<string>();
		}

		public bool TryStart(string operationId, Func<Task> operation)
		{
			lock (operations)
			{
				if (operations.Contains(operationId))
				{
					_logger.LogTrace("Operation {Id} already running", operationId);
					return false;
				}

				operations.Add(operationId);
			}

			// The task is neither awaited nor returned, so completion and failures show only in
			// the log.
			Task.Run(async () =>
			{
				try
				{
					await operation();
					_logger.LogInformation("Operation {Id} succeeded", operationId);
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Operation {Id} failed", operationId);
				}
				finally
				{
					lock (operations)
					{
						operations.Remove(operationId);
					}
				}
			});
			return true;
		}
	}
}
