/*
 * Connects out to the ip:port in CDR_TCP_SOCKET and sends each written CDR line, as UTF-8, over
 * that connection. A background loop reconnects after the peer closes, and waits ten seconds after
 * a failure. UpdateConfigParam validates the address and starts a new connect loop when the
 * address changes or the previous loop has ended. Each new loop is chained after the old one. The
 * live socket is published in _client under _sync, where Open and Write check it.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLLAVEX.Configuration;
using GenericUtilsNet;

namespace CallHistoryReceiver
{
  class TcpOutboundCDRWriter : ICDRWriter
  {
    public string Name { get; private set; }

    private static readonly byte[] _recv_buff = new byte[4096];

    internal TcpOutboundCDRWriter()
    {
      Name = $"OutboundTCP@???";
    }

    public void ReadConfig(IPhoneSystem phs, int style)
    {
      LoggerNet.Log.Info($" [CDR] Configuring TCP outbound connector");

      lock (_sync)
      {
        string s = phs.GetParameterValue("CDR_TCP_SOCKET");

        if (s != null)
        {
          UpdateConfigParam("CDR_TCP_SOCKET", s);
        }
        else
        {
          LoggerNet.Log.Warn(" [CDR] CDR_TCP_SOCKET is not set");
          Disable();
        }
      }
    }

    public void UpdateConfigParam(string name, string val)
    {
      // Other parameter names and null values leave the connection untouched.
      if (val == null || name != "CDR_TCP_SOCKET")
        return;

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

          lock (_sync)
          {
            // Disable and StartConnect lock _sync again, which is allowed because the Monitor lock
            // is re-entrant for the same thread.
            if (_connectTask.IsCompleted || !newAddr.Equals(_connectAddress))
            {
              Disable();
              StartConnect(newAddr);
            }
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

    private void StartConnect(IPEndPoint addr)
    {
      CancellationToken token;
      lock (_sync)
      {
        _connectAddress = addr;
        _cancellationTokenSource = new CancellationTokenSource();
        token = _cancellationTokenSource.Token;

        // Unwrap makes _connectTask represent the whole reconnect loop, so IsCompleted is true
        // only after the loop exits.
        _connectTask = _connectTask.ContinueWith(x => ConnectAsync(addr, token)).Unwrap();
      }
    }

    private async Task ConnectAsync(IPEndPoint addr, CancellationToken token)
    {
      try
      {
        Name = $"OutboundTCP@{addr.ToString()}";
        LoggerNet.Log.Info("[CDR] starts connecting to {0}", Name);

        while (!token.IsCancellationRequested)
        {
          Exception toBePrinted;
          try
          {
            // The using disposes the socket at the end of every attempt, even after CloseClient
            // has already disposed it.
            using var socket = new Socket(addr.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(addr.Address, addr.Port).WithCancellation(token);
            LoggerNet.Log.Info("[CDR] connected to {0}", Name);

            lock (_sync)
            {
              // Publishing the socket under the lock lets Write and Open see it from now on.
              CloseClient();
              _client = socket;
            }

            // receiving zero bytes means the connection has been closed
            while (await socket.ReceiveAsync(
              new ArraySegment<byte>(_recv_buff, 0, _recv_buff.Length), SocketFlags.None).WithCancellation(token) > 0) ;

            LoggerNet.Log.Trace("[CDR] Remote end connection will be closed");

            lock (_sync)
            {
              CloseClient();
            }
            // After a normal close by the peer, the loop reconnects immediately, with no delay.
            continue;
          }
          catch (OperationCanceledException)
          {
            // Re-checks the token; if it was cancelled, the loop ends.
            continue;
          }
          catch (Exception e)
          {
            toBePrinted = e;
          }
          // Only the message is logged. A cancellation during the ten-second delay reaches the
          // outer catch and ends the task.
          LoggerNet.Log.Warn(toBePrinted.Message);
          await Task.Delay(TimeSpan.FromSeconds(10.0), token);
        }
      }
      catch (OperationCanceledException)
      {
        return;
      }
      catch (Exception e)
      {
        LoggerNet.Log.Exception(e);
      }
      finally
      {
        LoggerNet.Log.Info("[CDR] connection task stopped");
      }
    }


    /// <summary>
    /// Called while _sync is held.
    /// </summary>
    private void CloseClient()
    {
      if (_client != null)
      {
        LoggerNet.Log.Info("[CDR] Closing TCP client");
        try { _client.Shutdown(SocketShutdown.Both); } catch { }
        _client.Dispose();
        _client = null;
      }
    }


    /// <summary>
    /// Cancels the current loop and drops the connection; the next UpdateConfigParam can start a
    /// new loop.
    /// </summary>
    private void Disable()
    {
      lock (_sync)
      {
        CloseClient();

        if (_cancellationTokenSource != null)
          _cancellationTokenSource.Cancel();

        this.Name = $"OutboundTCP@???";
      }
    }

    /// <summary>
    /// True only while connected; the call time and id are ignored.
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
            // Send errors are logged only. The reconnect loop notices a dead connection through
            // its receive.
            LoggerNet.Log.Error("[CDR] {0}: send error: {1}", Name, e.ToString());
          }
        }
      }
    }

    public void FlushAndClose()
    {
    }

    public void Shutdown()
    {
      Disable();
    }

    #region Member variables

    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Starts completed, so the first configuration always starts a connect loop.
    /// </summary>
    private Task _connectTask = Task.CompletedTask;

    private IPEndPoint _connectAddress;
    private readonly object _sync = new();
    private Socket _client;

    #endregion
  }
}
