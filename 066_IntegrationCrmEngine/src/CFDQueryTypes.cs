/*
 * Query kinds available to LookupFromCallFlowDesigner.
 */
namespace Integration.Crm.Engine
{
    public enum CFDQueryTypes
    {
        LookupNumber,
        LookupID,
        LookupFreeQuery
    }
}
