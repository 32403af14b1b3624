/*
 * Carries the timer state object, fixed at construction, unchanged to ProcessTimeout on dispatch.
 */
namespace CallFlow.CFD
{
	public class TimeoutEvent : AbsEvent
	{
		private readonly object state;

		public TimeoutEvent(object state)
		{
			this.state = state;
		}

		public override async Task ProcessEvent(ICallflowProcessor callflowProcessor)
		{
			await callflowProcessor.ProcessTimeout(state);
		}
	}
}
