/*
 * Reads the browser-call codec list from the phone-system parameter as space-separated names,
 * falling back to a fixed default list when the value is missing or empty.
 */
#nullable enable
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common
{
    public static class WebRtcCodecs
    {
        public static readonly string WebRtcCodecsParameter = "MS_LOCAL_CODEC_LIST";
        static readonly string[] DefaultCodecList = new string[] { "PCMU", "PCMA", "G722", "opus" };
        public static string[] GetWebRtcCodecs(IPhoneSystem ps) => GetWebRtcCodecs(ps.GetParameterValue(WebRtcCodecsParameter));
        public static string[] GetWebRtcCodecs(string paramValue)
        {
            // Returns the shared static default array, so every caller gets the same instance.
            if (string.IsNullOrEmpty(paramValue)) return DefaultCodecList;
            try
            {
                // Repeated spaces are dropped, so "PCMU  opus" gives two entries; a value made
                // only of spaces gives an empty array, not the defaults.
                return paramValue.Split(" ", StringSplitOptions.RemoveEmptyEntries);
            }
            catch
            {
            }
            return DefaultCodecList;
        }
    }
}
