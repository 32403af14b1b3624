/*
 * Builds and parses STUN-style binding messages. BindMsg.Check validates the 20-byte header so a
 * packet factory can choose BindReq or BindResp by first byte; each of these wraps a STUN_msg.
 * Parsing a STUN_msg splits the body into type-length-value attributes, which Attrib.Create turns
 * into AddressAttr, ChangeReqAttr or plain Attrib, stored by type. Sending goes through
 * BindMsg.GetData, which sizes the buffer from the attributes and then writes the header and body
 * into it.
 */
using System;
using System.Net;

namespace TelvoRa.STUN
{
  public static class BindMsg
  {
    /// <summary>
    /// Accepts only a complete packet: the first byte equals fst_byte, the second byte is 0x01, and
    /// the big-endian length at bytes 2–3 plus the 20-byte header equals length. For example, a
    /// request whose length field is 8 must be exactly 28 bytes.
    /// </summary>
    public static bool Check(byte[] data, int length, byte fst_byte)
    {
      if(length < 20)
        return false;

      // Check the 2nd octets containing 0x01
      if(data[0] != fst_byte || data[1] != 0x01)
        return false;

      // Check the length
      if((int)Udp.NetHelper.ReadN(data, 2, 2) + 20 != length)
        return false;

      return true;
    }

    public static byte[] GetData(ref int size, STUN_msg msg)
    {
      if(msg == null)
        return null;
      // The buffer must be sized before SetHeader runs, because SetHeader derives the length field
      // from the array size.
      size = msg.CalcBodyLength() + 20;
      var data = new byte[size];
      msg.SetHeader(data);
      msg.SetBody(data);
      return data;
    }
  } // class BindMsg


  public class BindReq: Udp.NetPacket<BindReq>
  {
    public BindReq()
    {
      // 0x0001 tags a request; BindReq.BuildFrom recognises it by a first byte of 0x00.
      mMsg = new STUN_msg(0x0001);
    }

    public BindReq(byte[] pkt, int length)
    {
      mMsg = new STUN_msg(pkt, length);
    }

    /// <summary>
    /// Called on the registered prototype; returning null lets the factory try the next packet
    /// class.
    /// </summary>
    public override Udp.INetPacket BuildFrom(byte[] data, int length)
    {
      return BindMsg.Check(data, length, 0x00)? new BindReq(data, length): null;
    }

    public override byte[] GetData(ref int size)
    {
      return BindMsg.GetData(ref size, mMsg);
    }

    public STUN_msg mMsg;
  } // class BindReq

  public class BindResp: Udp.NetPacket<BindResp>
  {
    public BindResp()
    {
      mMsg = new STUN_msg(0x0101);
    }

    public BindResp(byte[] pkt, int length)
    {
      mMsg = new STUN_msg(pkt, length);
    }

    public override Udp.INetPacket BuildFrom(byte[] data, int length)
    {
      return BindMsg.Check(data, length, 0x01)? new BindResp(data, length): null;
    }

    public override byte[] GetData(ref int size)
    {
      return BindMsg.GetData(ref size, mMsg);
    }

    public STUN_msg mMsg;
  } // class BindResp


  public class Attrib
  {
    /// <summary>
    /// Copies len value bytes out of the datagram, so the attribute keeps no reference to the
    /// receive buffer.
    /// </summary>
    public Attrib(ushort at, ushort len, byte[] dgram, int value_pos)
    {
      mType = at;
      mLength = len;
      mValue = new byte[mLength];

      Array.Copy(dgram, value_pos, mValue, 0, len);
    }

    public Attrib(ushort at, ushort len)
    {
      mType = at;
      mLength = len;
      mValue = new byte[mLength];
    }

    internal virtual int GetLength()
    {
      return mLength;
    }

    /// <summary>
    /// Writes type and length (each 2 bytes, big-endian) followed by the value at pos, and returns
    /// the position just past them so SetBody can chain calls.
    /// </summary>
    internal virtual int Write(byte[] dgram, int pos)
    {
      if(mValue == null)
        return pos;

      Udp.NetHelper.WriteN(dgram, pos, 2, mType);
      Udp.NetHelper.WriteN(dgram, pos + 2, 2, mLength);
      Array.Copy(mValue, 0, dgram, pos + 4, mLength);

      return pos + mLength + 4;
    }

    internal static Attrib Create
    (
      ushort attr_type, int attr_len, byte[] dgram, int value_pos
    )
    {
      switch(attr_type)
      {
      case ATTR_MAPPED_ADDRESS:
      case ATTR_RESPONSE_ADDRESS:
      case ATTR_SRC_ADDRESS:
      case ATTR_CHANGED_ADDRESS:
      case ATTR_REFLECTED_FROM:
        // Bounds are checked against the whole array, not the message length. Address attributes
        // always take 8 value bytes and change requests 4, whatever attr_len says.
        if(value_pos + 8 > dgram.Length)
          return null;
        return new AddressAttr(attr_type, dgram, value_pos);

      case ATTR_CHANGE_REQUEST:
        if(value_pos + 4 > dgram.Length)
          return null;
        return new ChangeReqAttr(attr_type, dgram, value_pos);

      default:
        // Unknown types keep their raw bytes and are written back unchanged.
        return new Attrib(attr_type, (ushort)attr_len, dgram, value_pos);
      }
    }

    internal const int ATTR_MAPPED_ADDRESS = 0x0001;
    internal const int ATTR_RESPONSE_ADDRESS = 0x0002;
    internal const int ATTR_SRC_ADDRESS = 0x0004;
    internal const int ATTR_CHANGED_ADDRESS = 0x0005;
    internal const int ATTR_REFLECTED_FROM = 0x000b;
    internal const int ATTR_CHANGE_REQUEST = 0x0003;

    protected ushort mType;
    protected ushort mLength;
    protected byte[] mValue;
  } // class Attrib


  public class AddressAttr: Attrib
  {
    public AddressAttr(ushort attr_type, byte[] dgram, int pos):
      base(attr_type, 8, dgram, pos)
    {
      // The port is read from the datagram directly; the address comes from bytes 4–7 of the
      // copied value.
      mPort = (ushort)Udp.NetHelper.ReadN(dgram, pos + 2, 2);
      // [x x] [port:2] [address:4]
      // ipv6 family 0x02 not yet supported

      var addr = new byte[4];
      Array.Copy(mValue, 4, addr, 0, 4);
      mAddr = new IPAddress(addr);
    }

    public AddressAttr(ushort attr_type, string ip_addr, ushort port):
      base(attr_type, 8)
    {
      mPort = port;
      mAddr = IPAddress.Parse(ip_addr);
      // Sets the family byte to 0x01 for IPv4; byte 0 stays zero.
      mValue[1] = 0x01;
    }

    internal override int Write(byte[] dgram, int pos)
    {
      // Refreshes the value bytes from mPort and mAddr, so changes made through the properties are
      // what gets written.
      Udp.NetHelper.WriteN(mValue, 2, 2, mPort);
      mAddr.GetAddressBytes().CopyTo(mValue, 4);
      return base.Write(dgram, pos);
    }

    public IPEndPoint EndPoint
    {
      get { return new IPEndPoint(mAddr, mPort); }
    }

    public IPAddress Address
    {
      get { return mAddr; }
      set { mAddr = value; }
    }

    public ushort Port
    {
      get { return mPort; }
      set { mPort = value; }
    }

    public string HostPort
    {
      get { return mAddr.ToString() + ":" + Port.ToString(); }
    }

    private IPAddress mAddr;
    private ushort mPort;
  } // class AddressAttr


  public class ChangeReqAttr: Attrib
  {
    public ChangeReqAttr(ushort attr_type, byte[] dgram, int pos):
      base(attr_type, 4, dgram, pos)
    {}

    public ChangeReqAttr(bool ip, bool port):
      base(ATTR_CHANGE_REQUEST, 4)
    {
      for(int i = 0; i < 4; ++i)
        mValue[i] = 0;
      // The flags live in the last byte: ip sets 0x04 and port sets 0x02, so both together give
      // 0x06.
      mValue[3] = (byte)(
          ((ip? 0x04: 0) + (port? 0x02: 0))
        );
    }
  } // class ChangeReqAttr


  public class STUN_msg
  {
    private static readonly byte[] sSign =
    { 0x33, 0x43, 0x58, 0x6E, 0x74, 0x31, 0x2e, 0x30 };

    public STUN_msg(byte[] dgram, int length)
    {
      mMsgType = (ushort)Udp.NetHelper.ReadN(dgram, 0, 2);

      // A signature equal to sSign is not stored. mSign then stays null, and Signature falls back
      // to the shared default.
      if(!Udp.NetHelper.CheckSign(dgram, 4, sSign))
      {
        mSign = new byte[8];
        Array.Copy(dgram, 4, mSign, 0, 8);
      }

      // The transaction ID occupies bytes 12–19, after the 8-byte signature at bytes 4–11.
      Array.Copy(dgram, 12, mTid, 0, 8);

      var p = 20; // 0x14
      // Each attribute needs a 4-byte header, and parsing stops at the first header or value that
      // would run past length. For example, an attribute at 20 with length 8 moves p to 32. A
      // repeated type replaces the earlier one.
      while(p + 4 <= length)
      {
        ushort attr = (ushort)Udp.NetHelper.ReadN(dgram, p, 2);
        var attr_len = (int)Udp.NetHelper.ReadN(dgram, p + 2, 2);
        if(p + 4 + attr_len > length)
          break;
        var attrib = Attrib.Create(attr, attr_len, dgram, p + 4);
        if(attrib != null)
          mAttribs[attr] = attrib;
        p += attr_len + 4;
      } // while(p < length)
    } // ctor

    public STUN_msg(ushort msg_type)
    {
      mMsgType = msg_type;
      // A freshly built message gets a random 8-byte transaction ID.
      System.Security.Cryptography.RandomNumberGenerator.Fill(mTid);
    }

    public byte[] Signature
    {
      get { return mSign ?? sSign; }

      set { mSign = value; }
    } // Signature

    public UInt64 TransactID
    {
      // Read big-endian; SetHeader writes it back the same way, so the bytes round-trip unchanged.
      get { return Udp.NetHelper.ReadN(mTid, 0, 8); }
    } // TransactID

    public AddressAttr MappedAddress
    {
      get
      {
        Attrib attr;
        if(!mAttribs.TryGetValue(Attrib.ATTR_MAPPED_ADDRESS, out attr))
          return null;
        // as yields null if the stored attribute is of another class, whereas MaybeGet and
        // ChangeRequest cast and throw instead.
        return attr as AddressAttr;
      }

      set
      {
        mAttribs[Attrib.ATTR_MAPPED_ADDRESS] = value;
      }
    }

    public AddressAttr ResponseAddress
    {
      get
      {
        return MaybeGet(Attrib.ATTR_RESPONSE_ADDRESS);
      }

      set
      {
        mAttribs[Attrib.ATTR_RESPONSE_ADDRESS] = value;
      }
    }

    public AddressAttr SourceAddress
    {
      get
      {
        return MaybeGet(Attrib.ATTR_SRC_ADDRESS);
      }

      set
      {
        mAttribs[Attrib.ATTR_SRC_ADDRESS] = value;
      }
    }

    public AddressAttr ChangedAddress
    {
      get
      {
        return MaybeGet(Attrib.ATTR_CHANGED_ADDRESS);
      }

      set
      {
        mAttribs[Attrib.ATTR_CHANGED_ADDRESS] = value;
      }
    }

    public AddressAttr ReflectedFromAddress
    {
      get
      {
        return MaybeGet(Attrib.ATTR_REFLECTED_FROM);
      }

      set
      {
        mAttribs[Attrib.ATTR_REFLECTED_FROM] = value;
      }
    }

    public ChangeReqAttr ChangeRequest
    {
      get
      {
        Attrib attr;
        if(!mAttribs.TryGetValue(Attrib.ATTR_CHANGE_REQUEST, out attr))
          return null;
        return (ChangeReqAttr)attr;
      }
      set
      {
        mAttribs[Attrib.ATTR_CHANGE_REQUEST] = value;
      }
    }

    private AddressAttr MaybeGet(ushort index)
    {
      Attrib attr;
      if(!mAttribs.TryGetValue(index, out attr))
        return null;
      return (AddressAttr)attr;
    }

    /// <summary>
    /// Each attribute adds its value length plus a 4-byte header. A mapped address and a change
    /// request give (8+4)+(4+4) = 20, so GetData allocates 40 bytes.
    /// </summary>
    internal int CalcBodyLength()
    {
      var attr_len = 0;

      foreach
      (
        var item in mAttribs.Values
      )
        attr_len += item.GetLength() + 4;

      return attr_len;
    } // CalcBodyLength

    internal void SetHeader(byte[] dgram)
    {
      Udp.NetHelper.WriteN(dgram, 0, 2, mMsgType);
      // The length field counts everything after the 20-byte header.
      Udp.NetHelper.WriteN(dgram, 2, 2, (ulong)(dgram.Length - 20));
      Signature.CopyTo(dgram, 4);
      Udp.NetHelper.WriteN(dgram, 12, 8, TransactID);
    } // SetHeader

    internal void SetBody(byte[] dgram)
    {
      // 020 is decimal 20 in C#, which has no octal literals; this is the header size.
      var pos = 020; // 0x14

      // Attributes are written in dictionary enumeration order.
      foreach(var item in mAttribs)
        pos = item.Value.Write(dgram, pos);
    } // SetBody


    private readonly ushort mMsgType;
    // 0x00 Binding Request
    // 0x01 Binding Response
    // 0x11 Binding Error Response
    private readonly byte[] mTid = new byte[8];
    private byte[] mSign;

    private readonly System.Collections.Generic.Dictionary<ushort, Attrib>
      mAttribs = new System.Collections.Generic.Dictionary<ushort, Attrib>(16);

    // https://github.com/firebase/firebase-android-sdk/blob/master/firebase-firestore/src/main/java/com/google/firebase/firestore/remote/StunAttribute.java
    private const int ATTR_MAPPED_ADDRESS = 0x0001;
    private const int ATTR_RESPONSE_ADDRESS = 0x0002;
    private const int ATTR_SRC_ADDRESS = 0x0004;
    private const int ATTR_CHANGED_ADDRESS = 0x0005;
    private const int ATTR_REFLECTED_FROM = 0x000b;
    private const int ATTR_CHANGE_REQUEST = 0x0003;
  }
} // namespace TelvoRa.STUN
