/*
 * Data-free event reporting a failed transfer, dispatched to ProcessTransferFailed.
 */
namespace CallFlow.CFD
{
	public class TransferFailedEvent : AbsEvent
	{
		public override async Task ProcessEvent(ICallflowProcessor callflowProcessor)
		{
			await callflowProcessor.ProcessTransferFailed();
		}
	}
}
