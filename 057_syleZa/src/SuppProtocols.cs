/*
 * The PMS protocols, named by the HOTEL_MODULE_PMS_PROTOCOL parameter (case-insensitive):
 * LogicLink and Fidelio connect to the PMS as a client; MyPMS listens for the PMS as a server.
 */
namespace syleZa
{
    internal enum SuppProtocols
    {
        MyPMS,
        LogicLink,
        Fidelio
    }
}
