/*
 * Direction and outcome categories for reported calls.
 */
namespace Integration.Crm.Engine
{
    public enum CallType
    {
        Unknown,
        Missed,
        Inbound,
        Outbound,
        Notanswered,
        CallBack,
        InAnswered,
        InMissed,
        OutAnswered,
        OutAbandoned
    }
}
