/*
 * Handles the transport for a PMS link over one TCP socket. Received bytes collect in a 1024-byte
 * buffer that a subclass parses in ProcessBuffer, and finished messages go onto the incoming queue
 * shared with the caller. Outgoing messages wait in a blocking queue that a sender thread drains
 * while a connection exists. Socket, SocketEvent, Offset and RemoteAddress are guarded by Sync.
 * Start launches the sender thread and calls OnDisconnect, where a subclass opens its first
 * connection, and the shared StopEvent ends the loops.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace syleZa
{
    internal abstract class TCPBase : IPMSConnection
    {
        protected ILogger logger;
        protected readonly ManualResetEvent StopEvent;
        protected readonly ConcurrentQueue<object> IncomingMessages;
        private readonly BlockingCollection<object> OutgoingMessages;
        private Thread SenderThread;
        public static byte[] ENQ_PACKET = { 5 };
        public static byte[] ACK_PACKET = { 6 };
        public static byte[] NACK_PACKET = { 21 };
        public static readonly Encoding Latin_1 = Encoding.GetEncoding("iso-8859-1");

        protected readonly object Sync;
        /// <summary>
        /// Offset counts the valid bytes at the start of Buffer. Receives append after it, and
        /// parsing always starts at index 0.
        /// </summary>
        protected readonly byte[] Buffer;
        protected int Offset;
        protected Socket Socket;
        protected SocketAsyncEventArgs SocketEvent;
        protected string RemoteAddress;

        public abstract void SetRemoteAddress(string str);
        protected abstract void OnDisconnect();
        protected abstract bool SendMessage(Socket socket, object msg);
        protected abstract bool ProcessBuffer();
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public bool Running { get { return !StopEvent.WaitOne(0); } }

        protected TCPBase(ILogger _logger, ManualResetEvent stop, ConcurrentQueue<object> incoming)
        {
            logger = _logger;
            StopEvent = stop;
            IncomingMessages = incoming;
            OutgoingMessages = new BlockingCollection<object>();
            Sync = new object();
            Buffer = new byte[1024];
        }

        public virtual void Start()
        {
            SenderThread = new Thread(ProcessOutgoing);
            SenderThread.Name = "SenderThread";
            SenderThread.Start();

            OnDisconnect();
        }

        /// <summary>
        /// StopEvent must already be set, or the sender loop keeps running. This waits up to two
        /// seconds for the thread and throws if it is still alive.
        /// </summary>
        public virtual void Stop()
        {
            if (SenderThread != null)
            {
                if (SenderThread.IsAlive && !SenderThread.Join(2000))
                {
                    logger.LogError("Gotta abort sender thread...");
                    throw new Exception("Can't stop SenderThread, I'm really sorry");
                }
                SenderThread = null;
            }
        }

        public virtual string GetRemoteAddress()
        {
            string res;
            lock (Sync)
            {
                res = RemoteAddress;
            }
            return res;
        }
        
        public void SendMessage(object msg)
        {
            OutgoingMessages.Add(msg);
        }

        public virtual bool IsConnected { get { return GetConnection() != null; } }

        /// <summary>
        /// Offset is reset so bytes left from an earlier socket are not parsed with the new stream.
        /// A fresh SocketAsyncEventArgs is wired to ProcessRx before the first receive is posted,
        /// and Connected is raised only after the lock is released.
        /// </summary>
        public void SetSocket(Socket socket, bool invoke_event)
        {
            lock (Sync)
            {
                Socket = socket;
                Offset = 0;
                SocketEvent = new SocketAsyncEventArgs();
                SocketEvent.Completed += (sender, e) => { ProcessRx(e); };
                StartReceive();
            }
            if (invoke_event)
            {
                NotifyOfConnection();
            }
        }

        /// <summary>
        /// Handlers run on a new task, so they do not hold up the thread that called SetSocket.
        /// </summary>
        protected void NotifyOfConnection()
        {
            if (Connected != null)
            {
                new System.Threading.Tasks.Task(() =>
                {
                    Connected(this, null);
                }).Start();
            }
        }

        protected void NotifyOfDisconnection()
        {
            lock (Sync)
            {
                RemoteAddress = null;
            }

            Disconnected?.Invoke(this, null);
        }

        /// <summary>
        /// Returns the current socket only while it reports connected. The Send of ENQ_PACKET with
        /// size 0 transmits no bytes, but a broken link shows up there as a SocketException, which
        /// tears down this socket and calls OnDisconnect.
        /// </summary>
        protected Socket GetConnection()
        {
            Socket client;
            lock (Sync)
            {
                client = Socket;
            }

            try
            {
                if (client != null && client.Connected)
                {
                    client.Send(ENQ_PACKET, 0, SocketFlags.None);
                    return client;
                }
            }
            catch (SocketException e)
            {
                logger.LogError(e, "Error when checking connectivity");
                if (Disconnect(client))
                    OnDisconnect();
            }
            catch (Exception e)
            {
                logger.LogDebug(e, "Error when checking connectivity");
            }
            return null;
        }

        /// <summary>
        /// With a socket argument it acts only if that socket is still the current one, so a late
        /// callback from an old connection cannot close a newer one. It returns true once per
        /// connection, so callers run OnDisconnect only once. Outgoing messages still queued are
        /// discarded.
        /// </summary>
        protected bool Disconnect(Socket socket = null)
        {
            lock (Sync)
            {
                if (Socket == null || (socket != null && socket != Socket))
                {
                    return false;
                }

                try
                {
                    logger.LogInformation("Disconnected from {Ip}", Socket.RemoteEndPoint);
                    if (Socket.Connected)
                    {
                        Socket.Shutdown(SocketShutdown.Both);
                    }
                }
                catch { }
                finally
                {
                    Socket.Dispose();
                    Socket = null;
                    SocketEvent.Dispose();
                    SocketEvent = null;
                }
            }
            ClearMessageQueue();
            return true;
        }

        protected void ClearMessageQueue()
        {
            object res;
            while (OutgoingMessages.TryTake(out res))
            {
            }
        }

        /// <summary>
        /// Single-byte packets are logged by name and longer ones as text. The result is true only
        /// if every byte was accepted; any exception closes this socket and calls OnDisconnect.
        /// </summary>
        protected bool SendPacket(Socket client, byte[] packet)
        {
            if (packet.Length == 1)
            {
                logger.LogDebug("TX: {Packet}",
                    packet[0] == ENQ_PACKET[0] ? "ENQ" : packet[0] == ACK_PACKET[0] ? "ACK" : "NACK");
            }
            else
            {
                logger.LogDebug("TX: {Packet}", System.Text.Encoding.UTF8.GetString(packet));
            }

            try
            {
                return client.Send(packet) == packet.Length;
            }
            catch (Exception e)
            {
                logger.LogError(e, "TX");
                if (Disconnect(client))
                    OnDisconnect();
                return false;
            }
        }

        /// <summary>
        /// Without a live connection it checks again every second. With one, it waits up to a
        /// second for a message, so the loop still notices StopEvent. The socket is read again
        /// under Sync before sending because it may have been replaced or cleared during the wait;
        /// a message with no connected socket is dropped.
        /// </summary>
        private void ProcessOutgoing()
        {
            logger.LogDebug("Sender thread has started");
            while (Running)
            {
                Socket socket = GetConnection();
                if (socket == null)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                object msg;
                OutgoingMessages.TryTake(out msg, 1000);
                if (msg != null)
                {
                    lock (Sync)
                    {
                        socket = Socket;
                    }
                    if (socket != null && socket.Connected)
                    {
                        SendMessage(socket, msg);
                    }
                    else
                    {
                        logger.LogInformation("Dropped msg {Msg}", msg);
                    }
                }
            }
            logger.LogDebug("Sender thread has exited");
        }

        /// <summary>
        /// Moves the unparsed tail to the front of Buffer. With Offset 40 and a frame ending at pos
        /// 25, 15 bytes are copied to index 0 and Offset becomes 15; returning true makes ProcessRx
        /// call ProcessBuffer again.
        /// </summary>
        protected bool ParseAgain(int pos)
        {
            System.Buffer.BlockCopy(Buffer, pos, Buffer, 0, Offset - pos);
            Offset -= pos;
            logger.LogInformation("{Offset} bytes left in the buffer, repeating", Offset);
            return true;
        }

        /// <summary>
        /// The receive window is the free space after Offset, so a partial frame stays in place and
        /// new bytes are appended to it. When ReceiveAsync completes at once it returns false and
        /// no Completed event follows, so ProcessRx is called directly.
        /// </summary>
        protected void StartReceive()
        {
            logger.LogDebug("StartReceive at offset {Offset}", Offset);
            SocketEvent.SetBuffer(Buffer, Offset, Buffer.Length - Offset);
            SocketEvent.UserToken = Socket;
            if (!Socket.ReceiveAsync(SocketEvent))
            {
                ProcessRx(SocketEvent);
            }
        }

        private void ProcessRx(SocketAsyncEventArgs e)
        {
            // Zero bytes received means the peer closed the link.
            if (e.BytesTransferred == 0)
            {
                if (Disconnect(e.UserToken as Socket))
                    OnDisconnect();
                return;
            }

            lock (Sync)
            {
                logger.LogDebug("rx {BytesTransferred} bytes: {Contents}", e.BytesTransferred, Encoding.UTF8.GetString(Buffer, Offset, e.BytesTransferred));
                Offset += e.BytesTransferred;
                // ProcessBuffer is called until it returns false, so several frames from one read
                // are all handled. An exception discards the whole buffer, and the finally block
                // always posts the next receive.
                try
                {
                    while (ProcessBuffer())
                    {
                    }
                }
                catch (Exception ex)
                {
                    Offset = 0;
                    logger.LogError(ex, "ProcessRx");
                }
                finally
                {
                    StartReceive();
                }
            }
        }

        /// <summary>
        /// Reads length bytes at pos as Latin-1 text, trims surrounding spaces and advances pos.
        /// If pos + length exceeds Offset, it returns false and leaves pos and value
        /// unchanged.
        /// </summary>
        protected bool ReadString(ref int pos, int length, ref string value)
        {
            if (pos + length > Offset)
            {
                return false;
            }
            value = Latin_1.GetString(Buffer, pos, length).Trim();
            pos += length;
            return true;
        }
    }
}
