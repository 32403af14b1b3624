/*
 * Classifies external lines as bridges by their gateway type, or as web meeting bridges by a
 * stored property flag.
 */
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public static class ExternalLineExtensions
    {
        /// <summary>
        /// Only the two simple bridge gateway types count; every other type gives false.
        /// </summary>
        public static bool IsBridge(this ExternalLine externalLine)
        {
            return externalLine.Gateway.Type switch
            {
                GatewayType.BridgeSimpleExternal or
                GatewayType.BridgeSimpleInternal => true,
                _ => false
            };
        }

        public static bool IsWebmeetingBridge(this ExternalLine el) => el.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1";

    }
}
