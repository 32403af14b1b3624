/*
 * Whether a contact belongs to a company or is personal.
 */
namespace Integration.Crm.Engine
{
    public enum ContactType
    {
        Company,
        Personal
    }
}
