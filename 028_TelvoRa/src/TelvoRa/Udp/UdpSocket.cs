/*
 * Moves packets over UDP sockets. NetHelper reads and writes big-endian integers. Packet classes
 * derive from NetPacket and register a prototype with a NetPacketFactory, which turns received
 * bytes into the first packet class that accepts them. SocketProcessor runs a background loop over
 * its UdpSockets, receiving through the factory and handing each packet to OnReceive handlers or
 * to an internal queue read by GetIncomingPacket. Send reuses or creates the socket bound to the
 * given local endpoint, and the socket maps shared with the worker are guarded by locking mReads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace TelvoRa.Udp
{
  public static class NetHelper
  {
    /// <summary>
    /// Big-endian read of N bytes: 0x01, 0x02 with N = 2 give 258. N outside 1..8 returns 0.
    /// </summary>
    public static ulong ReadN(byte[] data, int pos, int N)
    {
      if(N <= 0 || N > 8)
        return 0;

      --N;
      ulong val = data[pos + N];
      for(int i = 1; i <= N; ++i)
        val += ((ulong)data[pos + N - i]) << (8 * i);

      return val;
    }

    /// <summary>
    /// Writes the low N bytes of val big-endian and drops any higher bits: 0x1234 with N = 2 writes
    /// 0x12, 0x34.
    /// </summary>
    public static void WriteN(byte[] data, int pos, int N, ulong val)
    {
      if(N <= 0 || N > 8)
        return;

      --N;
      data[pos + N] = (byte)(val & 0xff);
      for(int i = 1; i <= N; ++i)
        data[pos + N - i] = (byte)((val >> (i * 8)) & 0xff);
    }

    /// <summary>
    /// Compares sign.Length bytes starting at pos; the caller must make sure pkt holds that many.
    /// </summary>
    public static bool CheckSign(byte[] pkt, int pos, byte[] sign)
    {
      for(int i = 0; i < sign.Length; ++i)
      {
        if(pkt[i + pos] != sign[i])
          return false;
      }

      return true;
    }
  } // NetHelper


  public abstract class NetPacket<Impl>: INetPacket
    where Impl: NetPacket<Impl>, new()
  {
    protected NetPacket()
    {
    }

    public abstract INetPacket BuildFrom(byte[] data, int length);

    public abstract byte[] GetData(ref int size);

    public static void RegisterPacket(NetPacketFactory factory)
    {
      // This parameterless instance serves only as the prototype whose BuildFrom parses incoming
      // data.
      factory.RegisterClass(new Impl());
    }

    public EndPoint GetRemoteEndpoint()
    {
      return mRemoteEP;
    }

    public void SetRemoteEndpoint(EndPoint ep)
    {
      mRemoteEP = ep;
    }

    public EndPoint GetLocalEndpoint()
    {
      return mLocalEP;
    }

    public void SetLocalEndpoint(EndPoint local)
    {
      mLocalEP = local;
    }

    public virtual void OnReceived(EndPoint from)
    {
      mTimestamp = DateTime.Now;
      mbReceived = true;
      mRemoteEP = from;
    }

    public virtual void OnSent(bool result)
    {
      mTimestamp = DateTime.Now;
      // The result is not stored; only the timestamp and the received flag change.
      mbReceived = false;
    }

    public virtual void OnError(string msg, Exception e) // e may be null
    {
      mTimestamp = DateTime.Now;
    }

    public DateTime Timestamp
    {
      get { return mTimestamp; }
    }

    public bool Received
    {
      get { return mbReceived; }
    }

    protected bool mbReceived;
    protected EndPoint mLocalEP;
    protected EndPoint mRemoteEP;
    protected DateTime mTimestamp;
  } // class NetPacket<Impl>


  public class NetPacketFactory
  {
    public bool RegisterClass(INetPacket creator)
    {
      if(mPackets == null)
        mPackets =
          new Dictionary<Type, INetPacket>();

      var t = creator.GetType();
      // One prototype per concrete type: registering the same type again returns false and keeps
      // the first.
      if(mPackets.ContainsKey(t))
        return false;
      mPackets.Add(t, creator);
      return true;
    }

    public INetPacket Create(byte[] data, int length)
    {
      if(mPackets == null)
        return null;

      // Prototypes are tried in dictionary enumeration order and the first non-null result wins,
      // so accepted formats should not overlap.
      foreach(var pkt in mPackets.Values)
      {
        var p = pkt.BuildFrom(data, length);
        if(p != null)
          return p;
      }

      return null;
    }

    private Dictionary<Type, INetPacket> mPackets;
  } // class NetPacketFactory


  // A class that does read and write work on the given UDP sockets and
  // generates input events according to its own packet factory.
  public sealed class SocketProcessor: IDisposable
  {
    private volatile int disposed;

    public SocketProcessor()
    {
      // The worker starts at once and idles in 10 ms sleeps until a socket is added.
      mTask = Task.Run(() => ThreadFunc());
    }

    public bool Is_Disposed { get { return disposed == 1; } }

    public void Dispose()
    {
      // Exchange makes the body run only once, even when calls are concurrent.
      if(Interlocked.Exchange(ref disposed, 1) == 1)
        return;

      try
      {
        // Stop must finish before the sockets are disposed, so the worker is no longer reading or
        // selecting on them while they close.
        Stop();
      }
      catch(AggregateException)
      {
        // the worker has already ended; sockets are still released below
      }

      lock(mReads)
      {
        foreach(var s in mReads.Values)
          s.Dispose();
        mReads.Clear();
        mBindings.Clear();
      }
    }

    public void Stop()
    {
      tokenSource.Cancel();
      // Waits for the worker to notice cancellation, which takes up to about one Select timeout of
      // 10 ms plus any handler time.
      mTask.Wait();
    }

    public void RegisterPacket<Impl>()
      where Impl: NetPacket<Impl>, new()
    {
      NetPacket<Impl>.RegisterPacket(mFactory);
    }

    // The from IP must be one of the locally available interfaces
    public void Send(IPEndPoint from, INetPacket pkt)
    {
      UdpSocket sock = null;
      lock(mReads)
      {
        // mBindings maps a local endpoint to its Socket, and mReads maps that Socket to its
        // wrapper; both are read under the same lock.
        if(mBindings.TryGetValue(from, out var s))
          sock = mReads[s];
      }

      if(sock == null)
      {
        // The first send from an endpoint binds a new socket there, and from then on the worker
        // also receives on it.
        sock = new UdpSocket(from.Address, from.Port);
        AddSocket(sock);
      }

      pkt.SetLocalEndpoint(from);
      // Sending happens synchronously on the caller's thread; failures go to pkt.OnError.
      sock.SendPacket(pkt);
    }

    // Returns null when no packet arrived within to_ms.
    public INetPacket GetIncomingPacket(int to_ms)
    {
      // The semaphore count equals the number of queued packets because Receive releases once per
      // enqueue, so Dequeue never finds the queue empty.
      if(!mInQSema.WaitOne(to_ms))
        return null;

      lock(mInQueue)
      {
        return mInQueue.Dequeue();
      }
    }

    public delegate void ReceivePacket(INetPacket pkt,
      ref bool taken); // set taken to use an external handler

    /// <summary>
    /// Starting with an empty handler keeps the event non-null when it is invoked. Handlers run on
    /// the worker thread.
    /// </summary>
    public event ReceivePacket OnReceive = (INetPacket pkt, ref bool taken) => { };

    private void AddSocket(UdpSocket sock)
    {
      lock(mReads)
      {
        mReads.Add(sock.Socket, sock);
        mBindings.Add(sock.BoundTo, sock.Socket);
      }
    }

    private void Receive(UdpSocket sock)
    {
      // Skipping when nothing is available avoids a receive on the non-blocking socket that would
      // fail for lack of data.
      if(sock == null || sock.Socket == null || sock.Socket.Available <= 0)
        return;

      INetPacket pkt = null;
      try
      {
        pkt = sock.ReceivePacket(mFactory);
      }
      catch(SocketException)
      {
        // ignore this `as it happens occasionally
      }
      if(pkt == null)
        return;

      bool taken = false;
      // A handler that sets taken keeps the packet out of the queue.
      OnReceive(pkt, ref taken);
      if(taken)
        return;

      lock(mInQueue)
      {
        mInQueue.Enqueue(pkt);
        mInQSema.Release();
      }
    }

    /// <summary>
    /// Clearing must come first, because Capacity cannot be set below Count.
    /// </summary>
    private static void Recycle<T>(List<T> list, int capacity)
    {
      list.Clear();
      list.Capacity = capacity;
    }

    private void ThreadFunc()
    {
      var pq = new List<UdpSocket>();
      var reads = new List<Socket>();
      var fails = new List<Socket>();

      var cancel = tokenSource.Token;

      while(!cancel.IsCancellationRequested)
      {
        bool got_sockets = false;

        pq.Clear();
        int nsockets;
        // The sockets are copied out under the lock, so Select and the receives run without
        // blocking Send.
        lock(mReads)
        {
          nsockets = mReads.Count;
          got_sockets = nsockets != 0;
          if(got_sockets)
          {
            pq.Capacity = nsockets + 10;
            pq.AddRange(mReads.Values);
          }
        }
        if(got_sockets == false)
        {
          Thread.Sleep(10); // sleep once when no sockets to serve
          continue;
        }

        Recycle(reads, nsockets + 10);
        // Drains one pending packet per socket before selecting, so data that arrived since the
        // previous pass is not left waiting.
        foreach(var sock in pq)
        {
          Receive(sock);
          reads.Add(sock.Socket);
        }

        Recycle(fails, nsockets + 10);
        // Select removes sockets that are not ready from every list it is given, so the error list
        // needs its own copy.
        fails.AddRange(reads);

        // The timeout is in microseconds: 10000 is 10 ms, which bounds how long a cancellation
        // waits.
        Socket.Select(reads, null, fails, 10000);

        // After Select, only the sockets that became readable remain in reads.
        foreach(var rs in reads)
        {
          UdpSocket sock;
          lock(mReads)
          {
            sock = mReads[rs];
          }
          Receive(sock);
        }
      } // while
    } // ThreadFunc()

    private readonly CancellationTokenSource tokenSource =
      new CancellationTokenSource();
    private readonly Task mTask;
    private readonly NetPacketFactory mFactory = new NetPacketFactory();
    private readonly Dictionary<Socket, UdpSocket>
      mReads = new Dictionary<Socket, UdpSocket>();
    private readonly Dictionary<IPEndPoint, Socket>
      mBindings = new Dictionary<IPEndPoint, Socket>();

    private readonly Queue<INetPacket> mInQueue = new Queue<INetPacket>();

    // The input packet queue available externally.
    // Semaphore object holds the total amount of INetPackets in the queue.
    private readonly Semaphore mInQSema = new Semaphore(0, int.MaxValue);
  } // SocketProcessor

  public sealed class UdpSocket: IDisposable
  {
    public UdpSocket(string host_or_ip, int port):
      this(Get_Endpoint(host_or_ip, port))
    { }

    public UdpSocket(IPAddress address, int port):
      this(address.ToString(), port)
    { }

    public UdpSocket(IPEndPoint from)
    {
      mEP = from;

      // IPv4 datagram socket.
      mSocket = new Socket(
          AddressFamily.InterNetwork,
          SocketType.Dgram,
          ProtocolType.IP
        );

      // Make the UDP port routable through router
      // See: https://stackoverflow.com/a/2489060
      mSocket.SetSocketOption(
          SocketOptionLevel.Socket,
          SocketOptionName.IpTimeToLive,
          true
        );

      mSocket.Bind(mEP);

      // Non-blocking mode keeps ReceiveFrom from stalling the worker; Receive checks Available
      // before calling it.
      mSocket.Blocking = false;
    }

    private static IPEndPoint Get_Endpoint(string host_or_ip, int port)
    {
      IPAddress ip = null;

      // The synchronous Dns.GetHostAddresses is not used: some strange race
      // conditions in GetHostByName_Common made it deadlock and produce
      // "WSANOTINITIALISED (10093)" message instead.
      // In this, async version, it works solid.
      if(host_or_ip == "0.0.0.0")
        ip = IPAddress.Parse(host_or_ip);
      else
      {
        var dns_task = Dns.GetHostAddressesAsync(host_or_ip);
        dns_task.Wait();
        var adrs = dns_task.Result;
        // The first IPv4 address wins; a name with only IPv6 addresses leaves ip null and ends in
        // the ArgumentException below.
        foreach(var a in adrs)
        {
          if(a.AddressFamily == AddressFamily.InterNetwork)
          {
            ip = a;
            break;
          }
        }
      }

      if(ip == null)
        throw new ArgumentException("Can't resolve address: " + host_or_ip);

      return new IPEndPoint(ip, port);
    }

    public bool IsDisposed { get { return disposed == 1; } }

    public void Dispose()
    {
      if(System.Threading.Interlocked.Exchange(ref disposed, 1) == 1)
        return;

      if(mSocket.Connected)
        mSocket.Shutdown(SocketShutdown.Both);
      mSocket.Dispose();
    }

    public bool SendTo(byte[] dgram, int size, EndPoint ep_to)
    {
      // True only when every byte went out in a single datagram.
      return mSocket.SendTo(dgram, size, mFlags, ep_to) == size;
    }

    public void SendPacket(INetPacket pkt)
    {
      try
      {
        int sz = 0;
        // Serialization and sending share one try, so any exception from either reaches OnError
        // instead of the caller.
        var buf = pkt.GetData(ref sz);
        var r = SendTo(buf, sz, pkt.GetRemoteEndpoint());
        pkt.OnSent(r);
      }
      catch(Exception e)
      {
        pkt.OnError("UdpSocket.SendPacket", e);
      }
    }

    public byte[] ReceiveFrom(ref EndPoint from)
    {
      // Reads into a 2048-byte buffer, then trims it to the received size; an empty datagram
      // yields null.
      var buf = new byte[mReadBufLength];
      var sz = mSocket.ReceiveFrom(buf, ref from);
      if(sz == 0)
        return null;

      Array.Resize(ref buf, sz);
      return buf;
    }

    public INetPacket ReceivePacket(NetPacketFactory factory)
    {
      var buf = new byte[mReadBufLength];
      EndPoint ep = new IPEndPoint(0, 0);

      int sz;
      try
      {
        sz = mSocket.ReceiveFrom(buf, ref ep);
      }
      catch(SocketException e)
      {
        // ConnectionReset is treated as an empty read, so the result is null. Other socket errors
        // propagate, and Receive swallows them.
        if(e.SocketErrorCode != SocketError.ConnectionReset)
          throw;
        sz = 0; // 10054: A remote host refused an active Windows Sockets connection.
      } // catch(...)

      if(sz == 0)
        return null;

      // The factory sees the whole buffer, but only the first sz bytes are meaningful; a
      // recognised packet also records its sender.
      var pkt = factory.Create(buf, sz);
      if(pkt != null)
        pkt.OnReceived(ep);

      return pkt;
    }

    public SocketFlags Flags
    {
      get { return mFlags; }

      set { mFlags = value; }
    }

    public Socket Socket
    {
      get { return mSocket; }
    }

    public IPEndPoint BoundTo
    {
      get { return mEP; }
    }

    public string Binding
    {
      get { return mEP.ToString(); }
    }

    private readonly Socket mSocket;
    private readonly IPEndPoint mEP;
    /// <summary>
    /// Applied to every SendTo on this socket.
    /// </summary>
    private SocketFlags mFlags = SocketFlags.None;

    private const int mReadBufLength = 2048;

    private volatile int disposed;
  } // class UdpSocket
} // namespace TelvoRa.Udp
