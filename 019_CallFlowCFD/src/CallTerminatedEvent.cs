/*
 * Data-free event reporting the call ended, dispatched to ProcessCallTerminated.
 */
namespace CallFlow.CFD
{
	public class CallTerminatedEvent : AbsEvent
	{
		public override async Task ProcessEvent(ICallflowProcessor callflowProcessor)
		{
			await callflowProcessor.ProcessCallTerminated();
		}
	}
}
