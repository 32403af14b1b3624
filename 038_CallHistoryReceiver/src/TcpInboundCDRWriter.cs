/*
 * Listens on the ip:port in CDR_TCP_SOCKET and sends each written CDR line, as UTF-8, to the most
 * recently accepted client. UpdateConfigParam validates the address and restarts the listener when
 * the address changes or the previous listener has ended. Each restart is chained onto
 * _listenerTask, so a new listener starts only after the previous one has finished. Data from a
 * client is read only to notice when it closes. The client, token source and address are shared
 * with Write and Open under _sync.
 */
using GenericUtilsNet;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SOLLAVEX.Configuration;

namespace CallHistoryReceiver
{
  class TcpInboundCDRWriter : ICDRWriter
  {
    public string Name { get; private set; }

    /// <summary>
    /// Received bytes land here and are ignored; only the returned count is checked.
    /// </summary>
    private static readonly byte[] _recv_buff = new byte[4096];

    internal TcpInboundCDRWriter()
    {
      Name = $"InboundTCP@???";
    }

    public void ReadConfig(IPhoneSystem phs, int style)
    {
      lock (_sync)
      {
        LoggerNet.Log.Info($"[CDR] Configuring TCP listener");
        string s = phs.GetParameterValue("CDR_TCP_SOCKET");

        if (s != null)
        {
          UpdateConfigParam("CDR_TCP_SOCKET", s);
        }
        else
        {
          LoggerNet.Log.Warn("[CDR] CDR_TCP_SOCKET is not set");
          // A missing parameter stops the listener and drops any connected client.
          Disable();
        }
      }
    }

    public void UpdateConfigParam(string name, string val)
    {
      if (val != null && name == "CDR_TCP_SOCKET")
      {
        if (!IPEndPoint.TryParse(val, out IPEndPoint addr))
        {
          LoggerNet.Log.Warn("[CDR] failed to parse CDR_TCP_SOCKET = '{0}'. Must be vaild ip:port string", val);
          Disable();
          return;
        }

        string[] parts = val.Split(':');
        if (parts.Length >= 2)
        {
          if (!int.TryParse(parts[parts.Length - 1], out int port))
          {
            LoggerNet.Log.Warn("[CDR] failed to parse '{0}' as a port number. CDR_TCP_SOCKET = '{1}'", parts[parts.Length - 1], val);
            Disable();
            return;
          }
          else
          {
            IPEndPoint newAddr = new(addr.Address, port);

            // With the same address and a listener still running, nothing changes. Otherwise
            // Disable cancels the old token before a new one is created.
            if (_listenerTask.IsCompleted || !newAddr.Equals(_listenAddress))
            {
              Disable();
              StartListener(newAddr);
            }
          }
        }
        else
        {
          LoggerNet.Log.Warn("[CDR] failed to parse CDR_TCP_SOCKET = '{0}'. No port separator found", val);
          Disable();
          return;
        }
      }
    }

    private void StartListener(IPEndPoint addr)
    {
      CancellationToken token;
      lock (_sync)
      {
        _listenAddress = addr;
        _cancellationTokenSource = new CancellationTokenSource();
        token = _cancellationTokenSource.Token;

        // The continuation starts AcceptAsync once the previous task ends in any state. Unwrap
        // makes _listenerTask track the accept loop itself, so IsCompleted reflects whether the
        // listener is still alive.
        _listenerTask = _listenerTask.ContinueWith(x => AcceptAsync(addr, token)).Unwrap();
      }
    }


    private async Task AcceptAsync(IPEndPoint addr, CancellationToken token)
    {
      TcpListener listener = new(addr);
      try
      {
        this.Name = $"InboundTCP@{listener.LocalEndpoint.ToString()}";

        LoggerNet.Log.Info("[CDR] starts listening for {0}", Name);

        // Set before Start so that rebinding to the same port after a restart can succeed.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        while (!token.IsCancellationRequested)
        {
          Socket client = await listener.AcceptSocketAsync(token);

          LoggerNet.Log.Trace("[CDR] Incoming connection accepted");

          // Not awaited, so the loop can accept the next connection while this one is drained.
          ReadAsync(client, token);

          lock (_sync)
          {
            // A new connection closes and replaces the previous client; only one client receives
            // CDRs at a time.
            CloseClient();
            _client = client;
          }
        }
      }
      catch (OperationCanceledException)
      {
        return;
      }
      catch (Exception e)
      {
        // Bind or accept errors end the task. The next UpdateConfigParam then sees it completed
        // and starts again.
        LoggerNet.Log.Error("[CDR] failed to create listener: exception {0}", e.ToString());
      }
      finally
      {
        LoggerNet.Log.Trace("[CDR] stops listening");

        listener.Stop();
      }
    }

    /// <summary>
    /// Reads until the peer closes (a zero-byte receive), then shuts the socket down. Cancellation
    /// and socket errors are swallowed.
    /// </summary>
    private async void ReadAsync(Socket socket, CancellationToken token)
    {
      try
      {
        while (await socket.ReceiveAsync(
          new ArraySegment<byte>(_recv_buff, 0, _recv_buff.Length), SocketFlags.None).WithCancellation(token) > 0) ;
        LoggerNet.Log.Trace("[CDR] Remote end connection will be closed");
        lock (_sync)
        {
          socket.Shutdown(SocketShutdown.Both);
          socket.Dispose();
        }
      }
      catch (Exception)
      { /* discard the exception */ }
    }


    /// <summary>
    /// Cancelling the token ends AcceptAsync, whose finally stops the listener.
    /// </summary>
    private void Disable()
    {
      lock (_sync)
      {
        CloseClient();

        if (_cancellationTokenSource != null)
          _cancellationTokenSource.Cancel();

        this.Name = $"InboundTCP@???";
      }
    }

    private void CloseClient()
    {
      if (_client != null)
      {
        LoggerNet.Log.Info("[CDR] Closing TCP client");
        // Shutdown can throw on an already broken socket. It is ignored so that Dispose still
        // runs.
        try { _client.Shutdown(SocketShutdown.Both); } catch { }
        _client.Dispose();
        _client = null;
      }
    }

    /// <summary>
    /// True only while a client is connected. The call time and id do not affect this writer.
    /// </summary>
    public bool Open(DateTime dateTime, int cid)
    {
      lock (_sync)
      {
        if (_client != null && _client.Connected)
          return true;
      }
      return false;
    }

    public void Write(string line)
    {
      lock (_sync)
      {
        if (_client != null && _client.Connected)
        {
          try
          {
            // The line is sent as given, without an added newline.
            var bytes = System.Text.Encoding.UTF8.GetBytes(line);
            _client.Send(bytes);
          }
          catch (Exception e)
          {
            // Send failures are logged and not rethrown, and the client is kept.
            LoggerNet.Log.Error("[CDR] {0}: send error: {1}", Name, e.ToString());
          }
        }
      }
    }

    /// <summary>
    /// Nothing is buffered, so there is nothing to flush.
    /// </summary>
    public void FlushAndClose()
    {
    }

    public void Shutdown()
    {
      Disable();
    }


    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Starts completed, so the first configuration always starts a listener and the first
    /// continuation runs at once.
    /// </summary>
    private Task _listenerTask = Task.CompletedTask;

    private IPEndPoint _listenAddress;
    private readonly object _sync = new();
    private Socket _client;
  }
}
