/*
 * Base for call events, each dispatching itself to its matching processor method.
 */
namespace CallFlow.CFD
{
	public abstract class AbsEvent
	{
		public abstract Task ProcessEvent(ICallflowProcessor callflowProcessor);
	}
}
