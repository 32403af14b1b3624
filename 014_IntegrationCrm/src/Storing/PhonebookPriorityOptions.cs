/*
 * Whether the CRM is asked about a caller that the local phonebook already knows.
 */
namespace Integration.Crm.Storing
{
    public enum PhonebookPriorityOptions
    {
        AlwaysQuery,
        NotQueryIfInPhonebookFound
    }
}
