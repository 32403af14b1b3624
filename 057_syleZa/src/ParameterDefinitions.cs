/*
 * Declares the module's named settings, each with a key, a description and an empty default. They
 * cover the PMS protocol, address and port, an international prefix for sales outlets, which
 * extension groups count as hotel rooms, and where an unanswered wake-up call goes and after how
 * many seconds.
 */
using GenericUtilsNet;

namespace syleZa
{
    public static class ParameterDefinitions
    {
        /// <summary>
        /// Port and timeout are held as strings like every other setting here, so whatever reads
        /// them has to parse the text.
        /// </summary>
        public static readonly StringParameterObj TCXPMSProtocol = new StringParameterObj("HOTEL_MODULE_PMS_PROTOCOL", "The PMS Protocol", string.Empty);
        public static readonly StringParameterObj TCXPMSIP = new StringParameterObj("HOTEL_MODULE_PMS_IP", "The PMS IP address (client or server)", string.Empty);
        public static readonly StringParameterObj TCXPMSPort = new StringParameterObj("HOTEL_MODULE_PMS_PORT", "The PMS port (client or server)", string.Empty);
        public static readonly StringParameterObj SalesOutletInternationalPrefix = new StringParameterObj("HOTEL_MODULE_SALES_OUTLET_INT_PREFIX", "Sales Outlet (Fidelio) International Prefix", string.Empty);
        public static readonly StringParameterObj HotelGroups = new StringParameterObj("HOTELGROUPS", "Extension Groups to consider as hotel rooms", string.Empty);
        public static readonly StringParameterObj WakeUpNoAnswerForwardExtension = new StringParameterObj("HOTEL_MODULE_WAKE_UP_NO_ANSWER_FORWARD_EXTENSION", "If guest does not answer the wake-up call, send call to this extension.", string.Empty);
        public static readonly StringParameterObj WakeUpNoAnswerTimeout = new StringParameterObj("HOTEL_MODULE_WAKE_UP_NO_ANSWER_TIMEOUT", "Seconds to wait for the answer before we treat the call as unsuccessful", string.Empty);
    }
}
