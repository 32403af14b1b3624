/*
 * Waits on the sockets of a group of wrappers until they can be read or report an error, then lets
 * every wrapper react to the trimmed lists.
 */
using System.Net.Sockets;

namespace CallHistoryReceiver {
  internal class FdSet {
    internal List<Socket> _read;
    internal List<Socket> _write;
    internal List<Socket> _except;
    internal readonly List<SocketWrapper> _list = new List<SocketWrapper>();

    internal FdSet(List<SocketWrapper> list = null) {
      if (list != null && list.Count > 0)
        _list.AddRange(list);
    }

    internal void AddSocket(SocketWrapper sw) {
      _list.Add(sw);
    }

    internal bool SelectRead(int mcS) {
      _read = _list.Select(sw => sw.Socket).ToList();
      // The error list must be a separate copy, because Socket.Select removes from each list the
      // sockets that are not ready.
      _except = _read.ToList();
      if (_read.Count > 0) {
        Socket.Select(_read, _write, _except, mcS);
      } else { // Windows does not allow to call Select with empty sockets list
        Thread.Sleep(500);
        return false;
      }
      bool has_events = _read.Count > 0 || _except.Count > 0;
      // Every wrapper is called, not only the ready ones, and each gets the already trimmed lists.
      foreach (SocketWrapper sw in _list)
        sw.Process(this);
      return has_events;
    }
  }
}
