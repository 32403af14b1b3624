/*
 * Base for socket owners driven by a select-style readiness set. Process looks for the socket in
 * the read and exception lists of an FdSet and dispatches to the matching virtual handler, which
 * subclasses override.
 */
using System.Net.Sockets;

namespace CallHistoryReceiver;

internal class SocketWrapper
{
    protected Socket _sock;

    internal bool IsReadable { get; private set; } = false;
    internal bool IsWritable { get; private set; } = false;
    internal bool HasException { get; private set; } = false;

    internal Socket Socket { get { return _sock; } }

    internal void Process(FdSet fds)
    {
        this.IsReadable = fds._read.Contains(_sock);
        this.HasException = fds._except.Contains(_sock);

        // An exceptional socket is handled instead of being read, even if it is also readable.
        if (HasException)
        {
            OnException();
            return;
        }

        if (IsReadable)
            OnReadyToRead();
    }

    internal virtual void OnReadyToRead()
    {
    }

    internal virtual void OnException()
    {
    }

    /// <summary>
    /// Clears _sock before the shutdown and dispose, so a second call does nothing; shutdown errors
    /// are ignored.
    /// </summary>
    internal virtual void Close()
    {
        if (_sock != null)
            using (var sock = _sock)
            {
                _sock = null;
                try
                {
                    sock.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
            }
    }
}
