/*
 * Query kinds available to LookupFromCallFlowDesigner.
 */
namespace Integration.Crm.Engine
{
    public enum CFDQueryTypes
    {
        LookupByNumber,
        LookupID,
        LookupFreeQuery
    }
}
