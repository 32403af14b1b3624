/*
 * Runs the client side of the PMS link. It connects out to a fixed address and port, retries every
 * five seconds after a failure, and reconnects after each disconnect. Received bytes are split
 * into frames that begin with STX and end with ETX. Frames are read either as UHLLObj objects for
 * the LogicLink protocol value or as plain text by ReadFidelio, and only messages MessageHandler
 * supports are queued. Outgoing strings are sent as UTF-8 bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace syleZa
{
    internal class TCPClientConn : TCPBase
    {
        private const byte StartFlag = 2;
        private const byte ETX_FLAG = 3;

        private string m_hotelipaddress;
        private int m_hotelport;
        private SuppProtocols m_protocol;

        public TCPClientConn(ILogger _logger, ManualResetEvent stop, string ip, int port, ConcurrentQueue<object> message_queue, SuppProtocols proto) :
            base(_logger, stop, message_queue)
        {
            m_hotelipaddress = ip;
            m_hotelport = port;
            m_protocol = proto;
        }

        /// <summary>
        /// StopEvent is set first so Running turns false and no reconnect starts while the socket
        /// is closed and the sender thread is joined. A failure during these steps is logged, not
        /// thrown.
        /// </summary>
        public override void Stop()
        {
            StopEvent.Set();
            try
            {
                Disconnect();
                base.Stop();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error when stopping the client");
            }
        }

        /// <summary>
        /// The address is fixed at construction, so a new one takes effect only after a restart.
        /// </summary>
        public override void SetRemoteAddress(string str)
        {
            logger.LogInformation("IP address has to be updated to {Ip}. PLEASE, RESTART THE SERVICE!", str);
        }
        /// <summary>
        /// An existing SocketEvent is reused for the connect, with its UserToken pointed at the new
        /// socket. SetSocket later replaces it with one wired for receiving.
        /// </summary>
        private void ConnectToServer()
        {
            if (!Running)
            {
                return;
            }

            logger.LogInformation("Connecting to server at {Ip}:{Port}", m_hotelipaddress, m_hotelport);
            Socket new_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            lock (Sync)
            {
                if (SocketEvent == null)
                {
                    SocketEvent = new SocketAsyncEventArgs();
                    SocketEvent.Completed += (sender, e) => { ProcessConnect(e); };
                }

                SocketEvent.UserToken = new_socket;
                SocketEvent.RemoteEndPoint = new IPEndPoint(IPAddress.Parse(m_hotelipaddress), m_hotelport);
            }

            if (!new_socket.ConnectAsync(SocketEvent))
            {
                ProcessConnect(SocketEvent);
            }
        }

        /// <summary>
        /// On failure the socket is disposed and the thread waits five seconds before the next
        /// attempt, returning at once if StopEvent is set.
        /// </summary>
        private void ProcessConnect(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                Socket new_socket = e.ConnectSocket;
                logger.LogInformation("Connected to {Ip}", new_socket.RemoteEndPoint);
                RemoteAddress = ((IPEndPoint)new_socket.RemoteEndPoint).Address.ToString();
                SetSocket(new_socket, true);
            }
            else
            {
                logger.LogInformation("Can't connect to server: {Error}", e.SocketError);
                (e.UserToken as Socket).Dispose();
                if (!StopEvent.WaitOne(5000))
                {
                    ConnectToServer();
                }
            }
        }

        /// <summary>
        /// Each disconnect clears the remote address, raises Disconnected and starts a new connect.
        /// Start calls this too, which makes the first connection.
        /// </summary>
        protected override void OnDisconnect()
        {
            NotifyOfDisconnection();
            ConnectToServer();
        }

        protected override bool SendMessage(Socket socket, object msg)
        {
            if (msg is string)
                msg = Encoding.UTF8.GetBytes(msg.ToString());

            byte[] data = msg as byte[];
            return SendPacket(socket, data);
        }

        /// <summary>
        /// Returns true only when a frame was consumed and bytes remain, so ProcessRx loops again.
        /// A buffer that does not start with STX is dropped whole. A pos equal to Offset means
        /// every byte was used, and pos 0 means the frame is not complete, so the bytes wait for
        /// the next receive.
        /// </summary>
        protected override bool ProcessBuffer()
        {
            int pos = 0;

            int stx = Buffer[pos++];

            if (stx != StartFlag)
            {
                logger.LogError("Invalid packet starting with byte {Value} instead of STX, discarding {Offset} bytes...", stx, Offset);
                Offset = 0;
                return false;
            }

            if (m_protocol == SuppProtocols.LogicLink)
            {
                pos = ReadLogicLink();
            }
            else
            {
                pos = ReadFidelio();
            }

            if (pos == Offset)
            {
                Offset = 0;
                return false;
            }

            if (pos == 0)
            {
                logger.LogInformation("Not enough data in the buffer");
                return false;
            }
            return ParseAgain(pos);
        }

        /// <summary>
        /// Returns the position just after the frame, or 0 if it is not complete. After STX the
        /// header holds type (2), dmm (3), two skipped characters, transaction (4) and sequence
        /// (4); a number that cannot be parsed becomes 0.
        /// </summary>
        private int ReadLogicLink()
        {
            if (Offset < 15)
            {
                return 0;
            }
            bool res = false;

            UHLLObj frame = new UHLLObj();
            int pos = 1;

            string tmp = null;
            ReadString(ref pos, 2, ref tmp);
            ushort.TryParse(tmp, out frame.messType);

            ReadString(ref pos, 3, ref frame.dmm);

            ReadString(ref pos, 2, ref tmp);

            ReadString(ref pos, 4, ref tmp);
            int.TryParse(tmp, out frame.transaction);

            ReadString(ref pos, 4, ref tmp);
            int.TryParse(tmp, out frame.seqNo);

            // Each field is an id (3), a length (3) and that many characters of data, repeated
            // until ETX. Then pos skips the ETX and one more byte.
            while (pos < Offset)
            {
                if (Buffer[pos] == ETX_FLAG)
                {
                    if (pos + 2 > Offset)
                    {
                        break;
                    }
                    pos += 2;
                    res = true;
                    break;
                }

                UhllMess mess = new UhllMess();

                if (!ReadString(ref pos, 3, ref tmp))
                {
                    break;
                }
                int.TryParse(tmp, out mess.dfID);

                if (!ReadString(ref pos, 3, ref tmp))
                {
                    break;
                }
                int.TryParse(tmp, out mess.length);

                if (!ReadString(ref pos, mess.length, ref mess.data))
                {
                    break;
                }

                frame.messageList.Add(mess);
            }

            if (!res)
            {
                logger.LogInformation("Not enough data in the buffer");
                return 0;
            }

            // An unsupported frame is still consumed by returning pos, so it is skipped rather
            // than parsed again.
            if (MessageHandler.SupportedMessList.Contains(frame.messType))
            {
                IncomingMessages.Enqueue(frame);
            }
            else
            {
                logger.LogInformation("Message {Type} is not supported", frame.messType);
            }

            return pos;
        }

        /// <summary>
        /// Scans for the first ETX, and pos ends just past it, so the message is the pos - 2 bytes
        /// between STX and ETX. For STX A B ETX, pos is 4 and the message is AB.
        /// </summary>
        private int ReadFidelio()
        {
            int pos = 1;
            bool res = false;
            while (pos < Offset)
            {
                int b = Buffer[pos++];
                if (b == ETX_FLAG)
                {
                    res = true;
                    break;
                }
            }

            if (!res)
            {
                logger.LogInformation("Not enough data in the buffer");
                return 0;
            }

            string mess = TCPBase.Latin_1.GetString(Buffer, 1, pos - 2);

            if (MessageHandler.IsSuppMess(mess))
            {
                IncomingMessages.Enqueue(mess);
            }
            else
            {
                logger.LogInformation("Message is not supported");
            }

            return pos;
        }
    }
}
