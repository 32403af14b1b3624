/*
 * Wraps one blacklist entry with its address and mask already parsed, so callers can compute the
 * masked network address used as a lookup key. The constructor parses the entry's strings once. An
 * empty mask means a single host and gets the all-ones mask of the address's family. Equality and
 * hashing defer to the wrapped entry.
 */
using GenericUtilsNet;
using System.Net;
using System.Net.Sockets;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

internal class BlackListEntryHolder
{
  public static readonly IPAddress IPV4FullMask = new IPAddress(new byte[] { 255, 255, 255, 255 });
  public static readonly IPAddress IPV6FullMask = new IPAddress(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 });
  public readonly BlackListEntry Entry;

  public static IPAddress GetMaskedAddr(IPAddress ipAddr, IPAddress ipMask)
  {
    byte[] addrBytes = ipAddr.GetAddressBytes();
    byte[] maskBytes = ipMask.GetAddressBytes();

    // Address and mask must be the same family, so an IPv4 address paired with an IPv6 mask throws
    // here.
    if (addrBytes.Length != maskBytes.Length)
      throw new ArgumentException("Address length is not equal to mask length");

    for (int i = 0; i < addrBytes.Length; ++i)
      addrBytes[i] &= maskBytes[i];

    return new IPAddress(addrBytes);
  }

  internal BlackListEntryHolder(BlackListEntry entry)
  {
    Entry = entry;
    var strIpMask = entry.IPMask;
    // IPAddress.Parse throws FormatException when the stored address string is not a valid
    // address.
    IpAddr = IPAddress.Parse(entry.IPAddr);

    if (string.IsNullOrEmpty(strIpMask))
      IpMask = IpAddr.AddressFamily == AddressFamily.InterNetworkV6 ? IPV6FullMask : IPV4FullMask;
    else
    {
      IpMask = IPAddress.Parse(strIpMask);
      // Swaps a parsed all-ones mask for the shared static instance, because FullMask compares by
      // reference.
      if (IpAddr.AddressFamily == AddressFamily.InterNetwork && IpMask.Equals(IPV4FullMask))
        IpMask = IPV4FullMask;
      else if (IpAddr.AddressFamily == AddressFamily.InterNetworkV6 && IpMask.Equals(IPV6FullMask))
        IpMask = IPV6FullMask;
    }

    Expires = Entry.ExpiresAt;
    BlockType = Entry.BlockType;
  }

  public override bool Equals(object obj)
  {
    return (obj is BlackListEntryHolder holder && holder.Entry.Equals(Entry));
  }

  public override int GetHashCode()
  {
    return Entry.GetHashCode();
  }

  public IPAddress IpAddr { get; }

  public IPAddress IpMask { get; }

  public DateTime Expires { get; }

  public int BlockType { get; }

  public IPAddress Index
  {
    get => GetMaskedAddr(IpAddr, IpMask);
  }

  public bool FullMask
  {
    // IPAddress does not overload ==, so this is reference equality and is true only for the
    // static instances assigned in the constructor.
    get => (IpMask == IPV4FullMask || IpMask == IPV6FullMask);
  }

  public BlackListEntry Clone()
  {
    return (BlackListEntry)Entry.Clone();
  }
}
