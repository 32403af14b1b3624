/*
 * Kinds of interaction a contact lookup is made for.
 */
namespace Integration.Crm.Engine
{
    public enum InteractionTypes
    {
        InboundCall,
        OutboundCall,
        Chat,
        Popup,
        // names used by callers of other revisions
        Call = InboundCall,
        Inbound = InboundCall,
        Outbound = OutboundCall,
    }
}
