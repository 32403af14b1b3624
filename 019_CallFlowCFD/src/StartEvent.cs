/*
 * Data-free event that asks the processor to start the flow.
 */
namespace CallFlow.CFD
{
	public class StartEvent : AbsEvent
	{
		public override async Task ProcessEvent(ICallflowProcessor callflowProcessor)
		{
			await callflowProcessor.ProcessStart();
		}
	}
}
