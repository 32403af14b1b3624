/*
 * Opens a non-blocking TCP listener on an IPv4 endpoint. Each time the select loop finds it
 * readable, it accepts one connection, wraps it in a Receiver and hands it to the
 * OnAcceptedConnection subscribers.
 */
using System.Net;
using System.Net.Sockets;

namespace CallHistoryReceiver {
  internal class Listener : SocketWrapper {
    internal delegate void OnAcceptedConnectionDelegate(Receiver rcv);
    internal event OnAcceptedConnectionDelegate OnAcceptedConnection;

    internal Listener(IPEndPoint ip_ep) {
      _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) {
        Blocking = false
      };
      if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        _sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      _sock.Bind(ip_ep);
      _sock.Listen(5);
    }

    internal override void OnReadyToRead() {
      if (_sock == null)
        return; // Socket closed
      LoggerNet.Log.Trace("Listener.OnReadyToRead()");
      Receiver rcv = new Receiver(_sock.Accept());
      OnAcceptedConnection?.Invoke(rcv);
    }

    internal override void OnException() {
      LoggerNet.Log.Trace("Listener.OnException()");
      // Dropping the socket makes later read callbacks return at once.
      _sock = null;
    }
  }
}
