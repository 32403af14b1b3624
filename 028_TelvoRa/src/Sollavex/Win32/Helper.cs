/*
 * Lists the UDP endpoints open on the machine together with their owning processes.
 * GetOwnersUdpTable asks the system API twice, first for the buffer size and then for the table
 * itself. It then decodes fixed 12-byte rows with ReadUInt32 and manual byte shifts, wrapping each
 * row in a PortOwnerInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;


namespace Sollavex.Win32
{
  public static class Helper
  {
    public static PortOwnerInfo[]
      GetOwnersUdpTable()
    {
      uint sz = 0;
      // This first call passes no buffer; its only purpose is to learn the needed size in sz.
      Api.GetExtendedUdpTable(
        null, ref sz,
        1, 2, 1, 0
      );

      if(sz == 0)
        return null;

      byte[] buf = new byte[sz];
      var rc = Api.GetExtendedUdpTable(
        buf, ref sz,
        1, 2, 1, 0
      );
      // While the call returns 122, the buffer is reallocated at the size now in sz and the call
      // is repeated.
      while(rc == 122)
      {
        buf = new byte[sz];
        rc = Api.GetExtendedUdpTable(
          buf, ref sz,
          1, 2, 1, 0
        );
      }
      if(rc != 0)
        return null;

      // The row count comes from the first two bytes, little-endian; rows start at offset 4 and
      // take 12 bytes each.
      int n = buf[0] + buf[1] * 256;
      var l = new List<PortOwnerInfo>();
      for(int i = 0; i < n; ++i)
      {
        uint local_addr =
          ReadUInt32(buf, 4 + i * 12);
        // The port bytes are in network order: bytes 0x1F, 0x90 give 8080.
        uint local_port =
          ((uint)buf[4 + i * 12 + 4] << 8) +
          (uint)buf[4 + i * 12 + 5];
        uint proc_id =
          ReadUInt32(buf, 4 + i * 12 + 8);
        try
        {
          // Throws ArgumentException when the process has already exited; that row is then
          // dropped.
          var pr = Process.GetProcessById((int)proc_id);
          var info = new PortOwnerInfo
          {
            mOwningProcess = pr,
            mTypeState = PortOwnerInfo.SocketTypeAndState.Udp,
            mLocalBinding = new IPEndPoint(new IPAddress(local_addr), (int)local_port)
          };
          l.Add(info);
        }
        catch(ArgumentException)
        { }
      }
      return l.ToArray();
    }

    /// <summary>
    /// Little-endian read: bytes 01 02 03 04 give 0x04030201.
    /// </summary>
    private static uint ReadUInt32(byte[] buf, int p)
    {
      return buf[p] + (((uint)buf[p + 1]) << 8) +
        (((uint)buf[p + 2]) << 16) +
        (((uint)buf[p + 3]) << 24);
    }

    public struct PortOwnerInfo
    {
      public Process mOwningProcess;
      public SocketTypeAndState mTypeState;
      public IPEndPoint mLocalBinding;
      /// <summary>
      /// Left unset for UDP rows.
      /// </summary>
      public IPEndPoint mRemoteEndpoint;

      public enum SocketTypeAndState
      {
        Udp,
        Closed,
        Listen,
        SYN_Sent,
        SYN_Received,
        Established,
        FIN_Wait1,
        FIN_Wait2,
        CloseWait,
        Closing,
        LastACK,
        TimeWait,
        DeleteTCB
      }
    } // struct PortOwnerInfo
  } // class Helper
} // namespace Sollavex.Win32
