/*
 * Starts an asynchronous operation under an id; TryStart returns whether it was started.
 */
using System;
using System.Threading.Tasks;

namespace XAPI.Services
{
	public interface ILongRunningOperations
	{
		public bool TryStart(string operationId, Func<Task> operation);
	}
}
