/*
 * Reads length-prefixed packets from a non-blocking socket and raises OnPacketReceived with each
 * complete packet. Each readiness notification does at most one header read and one body read, so
 * a packet may take several calls to arrive. The four-byte little-endian header is gathered first,
 * then a buffer of header plus body is filled, and the delivered array starts with those header
 * bytes. A zero-byte read, a socket error or an oversized length resets the state, raises
 * OnDisconnection and closes the socket.
 */
using System.Net.Sockets;

namespace CallHistoryReceiver;

internal class Receiver : SocketWrapper
{
    /// <summary>
    /// Holds the header bytes received so far; _len_pos counts them, so a header split across reads
    /// resumes where it stopped.
    /// </summary>
    private readonly byte[] _len_buf = new byte[4];
    private int _len_pos = 0;

    /// <summary>
    /// Non-null only while a packet is being filled; _current_pos is the next write offset and
    /// starts at 4 because the header is copied in first.
    /// </summary>
    byte[] _current_buffer = null;
    int _current_pos = 0;

    internal delegate void OnPacketReceivedDelegate(byte[] packet);
    internal event OnPacketReceivedDelegate OnPacketReceived;

    internal delegate void OnDisconnectionDelegate(Receiver rcv);
    internal event OnDisconnectionDelegate OnDisconnection;

    internal Receiver(Socket sock)
    {
        _sock = sock;
        // Non-blocking, so Receive returns what is already buffered instead of waiting for the
        // rest of a packet.
        _sock.Blocking = false;
    }

    internal override void OnException()
    {
        LoggerNet.Log.Trace("CHR OnException");
        callOnDisconnection();
    }

    internal override void OnReadyToRead()
    {
        LoggerNet.Log.DebugOnly("CHR OnReadyToRead()");

        if (!_sock.Connected)
        {
            LoggerNet.Log.Trace("CHR not connected");
            callOnDisconnection();
            return;
        }

        if (_current_buffer == null)
        {
            try
            {
                // A socket reported readable with no bytes available is treated as closed by the
                // peer.
                if (_sock.Available == 0)
                {
                    LoggerNet.Log.Trace("CHR _sock.Available == 0");
                    callOnDisconnection();
                    return;
                };
                    
                // Requests only the header bytes still missing, so no body bytes are consumed into
                // the header buffer.
                int cShift = _sock.Receive(_len_buf, _len_pos, 4 - _len_pos, SocketFlags.None);
                if (cShift == 0)
                {
                    LoggerNet.Log.Trace("CHR _sock.Receive == 0");
                    callOnDisconnection();
                    return;
                }

                _len_pos += cShift;
                LoggerNet.Log.DebugOnly("CHR _sock.Receive == {0}: {1}", cShift, _len_pos);
                if (_len_pos < 4)
                    return;

                _len_pos = 0;
                // The header holds the body length, little-endian; the 4 header bytes are added.
                // For example, header bytes 10, 1, 0, 0 give 4 + 10 + 256 = 270.
                long nBufferSize = 4L + _len_buf[0] + _len_buf[1] * 256L + _len_buf[2] * 65536L + _len_buf[3] * 16777216L;
                // The limit of 1048576 bytes includes the header; a larger length drops the
                // connection rather than allocating the buffer.
                if (nBufferSize > 1048576)  // 1M
                {
                    LoggerNet.Log.Info("CHR Too big packet length: " + nBufferSize);
                    callOnDisconnection();
                    return;
                }

                LoggerNet.Log.DebugOnly("CHR Receiving packet of size " + nBufferSize);

                _current_buffer = new byte[nBufferSize];
                _len_buf.CopyTo(_current_buffer, 0);
                _current_pos = 4;

                if (_current_pos == nBufferSize)
                {
                    callOnPacketReceived();
                    return;
                }

                // The body is read in this same call only if bytes are already waiting; otherwise
                // the next readiness event continues it.
                if (_sock.Available == 0)
                    return;

            }
            catch (SocketException ex)
            {
                LoggerNet.Log.Trace("CHR (Header) " + ex.Message);
                callOnDisconnection();
                return;
            }
        }

        int nSize = _current_buffer.Length;

        try
        {
            // Reads no more than the bytes still missing, so bytes of the next packet stay in the
            // socket.
            int cRead = _sock.Receive(_current_buffer, _current_pos, nSize - _current_pos, SocketFlags.None);
            if (cRead == 0)
            {
                LoggerNet.Log.Trace("CHR _sock.Receive returns 0");
                callOnDisconnection();
                return;
            }

            if (cRead > 0)
                _current_pos += cRead;

            LoggerNet.Log.DebugOnly($"CHR Received {cRead} bytes: {_current_pos}/{nSize}");
        }
        catch (SocketException ex)
        {
            LoggerNet.Log.Trace("CHR (Body) " + ex.Message);
            callOnDisconnection();
            return;
        }

        if (_current_pos < _current_buffer.Length)
            return;

        callOnPacketReceived();
    }

    #region event callers

    /// <summary>
    /// Reset happens in finally, so a handler that throws still leaves the reader waiting for a
    /// fresh header.
    /// </summary>
    void callOnPacketReceived()
    {
        LoggerNet.Log.DebugOnly("CHR callOnPacketReceived()");

        try
        {
            if (OnPacketReceived != null)
                OnPacketReceived(_current_buffer);
        }
        finally
        {
            _current_buffer = null;
            _current_pos = 0;
        }
    }

    /// <summary>
    /// Clears the partial header and body before notifying, and the socket is closed even if a
    /// handler throws.
    /// </summary>
    void callOnDisconnection()
    {
        LoggerNet.Log.Trace("CHR Disconnected");

        _len_pos = 0;
        _current_buffer = null;

        try
        {
            OnDisconnection?.Invoke(this);
        }
        finally
        {
            Close();
        }
    }

    #endregion
}
