/*
 * Carries the boolean outcome of an outgoing call attempt, fixed at construction, and hands it to
 * ProcessMakeCallResult.
 */
namespace CallFlow.CFD
{
	public class MakeCallResultEvent : AbsEvent
	{
		private readonly bool result;

		public MakeCallResultEvent(bool result)
		{
			this.result = result;
		}

		public override async Task ProcessEvent(ICallflowProcessor callflowProcessor)
		{
			await callflowProcessor.ProcessMakeCallResult(result);
		}
	}
}
