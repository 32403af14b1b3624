namespace CallHistoryReceiver.Metadata
{
    public partial class CDRCallFlowBuilder
    {
    }
}
