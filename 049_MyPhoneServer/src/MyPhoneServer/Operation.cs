/*
 * Lists the kinds of change passed to listeners: insert, update, delete or full reload.
 */
namespace MyPhoneServer
{
    public enum Operation
    {
        Inserted,
        Updated,
        Deleted,
        Reloaded
    }
}
