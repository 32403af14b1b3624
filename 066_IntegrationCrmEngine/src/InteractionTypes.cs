/*
 * Kinds of interaction a contact lookup is made for.
 */
namespace Integration.Crm.Engine
{
    public enum InteractionTypes
    {
        InboundCall,
        OutboundCall,
        Chat
    }
}
