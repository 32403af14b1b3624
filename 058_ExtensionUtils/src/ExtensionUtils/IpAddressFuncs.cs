/*
 * Converts between IP address/subnet-mask pairs and CIDR text, and turns an address and mask into
 * a printable first-to-last address range, for IPv4 and IPv6 alike. Masks are handled as bit
 * strings. GetBitsInMask counts a mask's leading ones, and the prefix-to-mask tables built once
 * from GetMask map a prefix length back to a mask. CalcIpRange ANDs the address with the mask for
 * the low end and ORs in the inverted mask for the high end. The BlackListEntry extensions pass an
 * entry's address and mask to that calculation, first filling a blank mask with a single-host one.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public static class IpAddressFuncs
    {
        /// <summary>
        /// All-ones patterns of 32 and 128 bits; XORing a mask with the one of its family yields
        /// its host bits in CalcIpRange.
        /// </summary>
        private static readonly BitArray IPV4Mask = new BitArray(new byte[]{ 0xFF, 0xFF, 0xFF, 0xFF});
        private static readonly BitArray IPV6Mask = new BitArray(new byte[] {0xFF, 0xFF , 0xFF , 0xFF , 0xFF , 0xFF, 0xFF , 0xFF,
            0xFF , 0xFF , 0xFF , 0xFF , 0xFF , 0xFF, 0xFF , 0xFF});

        /// <summary>
        /// Prefix-length lookups: index n (0 to 32 for IPv4, 0 to 128 for IPv6) holds the mask with
        /// n leading one bits, so TryConvertCidrToIpMask can index them directly once the prefix is
        /// range-checked.
        /// </summary>
        private static IPAddress[] _bitsToMaskV4 = Enumerable.Range(0, 33).Select(bits => GetMask(4, bits)).ToArray();
        private static IPAddress[] _bitsToMaskV6 = Enumerable.Range(0, 129).Select(bits => GetMask(16, bits)).ToArray();
        public const string ExactIpMaskV4 = "255.255.255.255";
        public const string ExactIpMaskV6 = "ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff";

        /// <summary>
        /// Reverses the bit order inside each byte with a multiply-mask-modulo trick, e.g. 0xF0
        /// becomes 0x0F and 0xE0 becomes 0x07; the array is changed in place and the same array is
        /// returned.
        /// </summary>
        public static byte[] BitsReverse(byte[] bits)
        {
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = (byte)((((ulong)bits[i] * 0x0000000202020202UL & 0x0000010884422010UL) % 1023));
            }
            return bits;
        }

        public static int GetBitsInMask(IPAddress mask)
        {
            // BitArray reads each byte least-significant bit first, so the bytes are reversed to
            // make index 0 the mask's top bit and the bits run in network order.
            var bits = new BitArray(BitsReverse(mask.GetAddressBytes()));
            int i;
            for (i = 0; (i < bits.Count) && bits[i]; i++)
            {
            }
            return i;
        }

        public static bool TryConvertIpMaskToCidr(string ip, string mask, out string ipAndMask)
        {
            ipAndMask = string.Empty;

            if (!TryConvertIpMaskToCidr(ip, mask, out (IPAddress ip, int mask) ipAndMaskTuple))
            {
                return false;
            }

            ipAndMask = ipAndMaskTuple.ip.GetAddressBytes().Length * 8 == ipAndMaskTuple.mask
                ? ipAndMaskTuple.ip.ToString()
                : $"{ipAndMaskTuple.ip}/{ipAndMaskTuple.mask}";

            return true;
        }

        public static bool TryConvertIpMaskToCidr(string ip, string mask, out (IPAddress ip, int mask) ipAndMask)
        {
            ipAndMask = new ValueTuple<IPAddress, int>();
            if (!IPAddress.TryParse(ip, out var ipAddress))
            {
                return false;
            }

            if (!IPAddress.TryParse(mask, out var ipMask))
            {
                return false;
            }

            // An IPv4 address with an IPv6 mask, or the reverse, is rejected rather than counted.
            if (ipAddress.AddressFamily != ipMask.AddressFamily)
            {
                return false;
            }

            ipAndMask = (ipAddress, GetBitsInMask(ipMask));

            return true;
        }

        private static IPAddress GetMask(int addrLength, int bits)
        {
            Span<byte> subnetMask = stackalloc byte[addrLength];
            int offset = 0;

            while (bits > 0)
            {
                // Fills whole bytes from the left, then one partial byte: for 20 bits over 4 bytes
                // the loop writes 255, 255, then 240 (4 high bits), giving 255.255.240.0.
                int value = bits >= 8 ? 8 : bits;

                subnetMask[offset++] = (byte)((((1 << (8 - value)) - 1) ^ 0xFF));
                bits -= 8;
            }

            return new IPAddress(subnetMask);
        }

        public static bool TryConvertCidrToIpMask(string ipAndMask, out (IPAddress ip, IPAddress mask) ipMaskTuple)
        {
            ipMaskTuple = default;

            if (string.IsNullOrEmpty(ipAndMask))
            {
                return false;
            }

            var ipAndMaskArray = ipAndMask.Split('/', StringSplitOptions.RemoveEmptyEntries);

            if (ipAndMaskArray.Length == 0)
            {
                return false;
            }

            if (!IPAddress.TryParse(ipAndMaskArray[0], out var ipAddress))
            {
                return false;
            }

            if (ipAddress.AddressFamily != AddressFamily.InterNetwork &&
                ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }

            var maxBits = ipAddress.GetAddressBytes().Length * 8;
            // Without a prefix the address is treated as a single host, e.g. /32 for IPv4.
            var bits = maxBits;

            if (ipAndMaskArray.Length > 1)
            {
                if (!int.TryParse(ipAndMaskArray[1], out bits))
                {
                    return false;
                }

                if (bits < 0 || bits > maxBits)
                {
                    return false;
                }
            }

            var mask = ipAddress.AddressFamily ==
                       AddressFamily.InterNetwork ? _bitsToMaskV4[bits] : _bitsToMaskV6[bits];

            ipMaskTuple = ValueTuple.Create(ipAddress, mask);

            return true;
        }

        public static string GetFixedIpMask(this BlackListEntry entry)
        {
            // A blank mask becomes the single-host mask of the address's family; an unparsable
            // address yields an empty string.
            if (string.IsNullOrWhiteSpace(entry.IPMask))
            {
                if(!IPAddress.TryParse(entry.IPAddr, out IPAddress addr))
                    return string.Empty;

                var v4Mask = ExactIpMaskV4;
                var v6Mask = ExactIpMaskV6;

                return addr.AddressFamily != AddressFamily.InterNetworkV6 ? v4Mask : v6Mask;
            }
            else
                return entry.IPMask;
        }

        public static string CalcIpRange(this BlackListEntry entry)
        {
            return CalcIpRange(entry.IPAddr, entry.GetFixedIpMask());
        }

        /// <summary>
        /// Packs bits back into bytes least-significant bit first, the order the BitArray byte
        /// constructor uses, so bytes turned into a BitArray come back unchanged.
        /// </summary>
        private static byte[] BitArrayToByteArray(BitArray bits)
        {

            int numBytes = bits.Length / 8;
            if (bits.Length % 8 != 0) numBytes++;

            byte[] bytes = new byte[numBytes];
            int byteIndex = 0, bitIndex = 0;

            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                    bytes[byteIndex] |= (byte)(1 << (bitIndex));

                bitIndex++;
                if (bitIndex == 8)
                {
                    bitIndex = 0;
                    byteIndex++;
                }
            }
            return bytes;
        }

        public static string CalcIpRange(string ipAddr, string ipMask)
        {
            if (!IPAddress.TryParse(ipAddr, out var parsedIpAddr))
                return "Wrong address/mask";

            IPAddress parsedIpMask;

            if (string.IsNullOrWhiteSpace(ipMask))
            {
                // A blank mask falls back to the full mask held by BlackListEntryHolder for the
                // address's family.
                parsedIpMask = parsedIpAddr.AddressFamily == AddressFamily.InterNetworkV6
                    ? BlackListEntryHolder.IPV6FullMask
                    : BlackListEntryHolder.IPV4FullMask;
            }
            else if (!IPAddress.TryParse(ipMask, out parsedIpMask))
                return "Wrong address/mask";

            string ip_min, ip_max;

            try
            {
                var ipAddrBytes = parsedIpAddr.GetAddressBytes();
                var ipMaskBytes = parsedIpMask.GetAddressBytes();

                for (var i = 0; i < ipAddrBytes.Length; i++)
                    ipAddrBytes[i] = (byte)(ipAddrBytes[i] & ipMaskBytes[i]);

                var hostMask = new BitArray(ipMaskBytes)
                    .Xor(parsedIpAddr.AddressFamily == AddressFamily.InterNetworkV6
                        ? IPV6Mask
                        : IPV4Mask);

                var maxAddressBits = new BitArray(ipAddrBytes).Or(hostMask);

                ip_min = new IPAddress(ipAddrBytes).ToString();

                // With no host bits (a full mask) both ends are the same address.
                ip_max = hostMask.Cast<bool>().Contains(true)
                    ? (new IPAddress(BitArrayToByteArray(maxAddressBits))).ToString()
                    : (new IPAddress(ipAddrBytes)).ToString();

                return ip_min + " - " + ip_max;
            }
            catch
            {
                // Reached when the address and mask belong to different families: their byte
                // lengths differ, so the byte loop or the BitArray XOR throws.
                return "Wrong address/mask";
            }
        }
    }
}
