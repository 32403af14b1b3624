/*
 * CRM record kinds that call-flow lookups can target.
 */
namespace Integration.Crm.Engine
{
    public enum EntityTypes
    {
        Contacts,
        Leads,
        Accounts
    }
}
