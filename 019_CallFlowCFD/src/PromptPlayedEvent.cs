/*
 * Data-free event reporting a finished prompt, dispatched to ProcessPromptPlayed.
 */
namespace CallFlow.CFD
{
	public class PromptPlayedEvent : AbsEvent
	{
		public override async Task ProcessEvent(ICallflowProcessor callflowProcessor)
		{
			await callflowProcessor.ProcessPromptPlayed();
		}
	}
}
