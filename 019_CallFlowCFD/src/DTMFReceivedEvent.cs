/*
 * Carries one received key digit, fixed at construction, and passes it to ProcessDTMFReceived on
 * dispatch.
 */
namespace CallFlow.CFD
{
	public class DTMFReceivedEvent : AbsEvent
	{
		private readonly char digit;

		public DTMFReceivedEvent(char digit)
		{
			this.digit = digit;
		}

		public override async Task ProcessEvent(ICallflowProcessor callflowProcessor)
		{
			await callflowProcessor.ProcessDTMFReceived(digit);
		}
	}
}
