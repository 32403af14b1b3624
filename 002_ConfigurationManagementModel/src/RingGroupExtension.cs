/*
 * Reads and writes a ring group's multicast paging settings (address, port, codec name and packet
 * time), each as its own custom property. Multicast counts as enabled whenever an address is
 * stored, so removing that property is what turns it off.
 */
using System.Linq;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public static class RingGroupExtension
    {
        public static readonly StringParameterObj RgMulticastAddress =
            new StringParameterObj("MULTICASTADDR", "Address of multicast channel", string.Empty);

        public static readonly IntParameterObj RgMulticastPort = new IntParameterObj("MULTICASTPORT", "Port of multicast channel", 0);

        public static readonly StringParameterObj RgMulticastCodec =
            new StringParameterObj("MULTICASTCODEC", "Codec of multicast channel", string.Empty);

        public static readonly IntParameterObj RgMulticastPacketTime =
            new IntParameterObj("MULTICASTPTIME", "Packet time in milliseconds", 0);

        public static bool GetMulticastEnabled(this RingGroup rg)
        {
            // Derived rather than stored: a ring group with any non-empty address reports true.
            return !rg.IsPropertyEmpty(RgMulticastAddress);
        }

        public static void SetMulticastEnabled(this RingGroup rg, bool enabled)
        {
            // Only false does anything, deleting all four properties so none linger; passing true
            // changes nothing, and multicast becomes enabled by setting an address.
            if (!enabled)
            {
                rg.DeleteProperty(RgMulticastAddress);
                rg.DeleteProperty(RgMulticastPort);
                rg.DeleteProperty(RgMulticastCodec);
                rg.DeleteProperty(RgMulticastPacketTime);
            }
        }

        public static string GetMulticastAddress(this RingGroup rg)
        {
            return rg.GetProperty(RgMulticastAddress);
        }

        public static void SetMulticastAddress(this RingGroup rg, string address)
        {
            rg.SetProperty(RgMulticastAddress, address);
        }

        public static int GetMulticastPort(this RingGroup rg)
        {
            return rg.GetProperty(RgMulticastPort);
        }

        public static void SetMulticastPort(this RingGroup rg, int port)
        {
            rg.SetProperty(RgMulticastPort, port);
        }

        public static string GetMulticastCodecRFCName(this RingGroup rg)
        {
            return rg.GetProperty(RgMulticastCodec);
        }

        public static void SetMulticastCodecRFCName(this RingGroup rg, string codecName)
        {
            rg.SetProperty(RgMulticastCodec, codecName);
        }

        public static Codec GetMulticastCodec(this RingGroup rg, IPhoneSystem ps)
        {
            var codecName = rg.GetMulticastCodecRFCName();
            // Looks the stored name up among the phone system's codecs by exact RFC name;
            // FirstOrDefault gives the default when nothing matches, including when no name is
            // stored.
            return ps.GetCodecs().FirstOrDefault(x => x.RFCName == codecName);
        }

        public static void SetMulticastCodec(this RingGroup rg, Codec codec)
        {
            // Only the codec's RFC name is persisted, and GetMulticastCodec resolves it back to a
            // codec object.
            rg.SetMulticastCodecRFCName(codec.RFCName);
        }

        public static int GetMulticastPacketTime(this RingGroup rg)
        {
            return rg.GetProperty(RgMulticastPacketTime);
        }

        public static void SetMulticastPacketTime(this RingGroup rg, int milliseconds)
        {
            rg.SetProperty(RgMulticastPacketTime, milliseconds);
        }
    }
}
