/*
 * Runs the server side of the PMS link (the MyPMS protocol): it listens on the configured port, on
 * the configured address when one is set and on every address otherwise, and takes one PMS
 * connection at a time; after a disconnect it takes the next one. Outgoing messages are the
 * strings the MyPMS senders build (already framed with STX and ETX) and are sent as UTF-8 bytes.
 *
 * Incoming layout (one message a frame): STX, then UTF-8 text of fields separated by '|', then ETX:
 *   function|extension[|KEY=VALUE]...
 * where function is a FctType name (case-insensitive) and each KEY is one of the MyPmsObj variable
 * names, e.g. STX "Name|101|FNAME=Ann|LNAME=Lee" ETX or STX "WakeUp|101|TIME=0630" ETX (an empty
 * TIME clears the wake-up). Each frame becomes one MyPmsObj on the incoming queue; a frame with an
 * unknown function is logged and dropped.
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
    internal class TCPServerCon : TCPBase
    {
        private const byte STX_FLAG = 2;
        private const byte ETX_FLAG = 3;

        private readonly string m_listenAddress;
        private readonly int m_port;
        private TcpListener m_listener;

        public TCPServerCon(ILogger _logger, ManualResetEvent stop, string ip, int port, ConcurrentQueue<object> message_queue) :
            base(_logger, stop, message_queue)
        {
            m_listenAddress = ip;
            m_port = port;
        }

        /// <summary>The port the link listens on (the configured one, or the one given when it was 0).</summary>
        public int LocalPort => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        /// <summary>
        /// Listens before the sender thread starts; base.Start then calls OnDisconnect, which
        /// waits for the first PMS connection.
        /// </summary>
        public override void Start()
        {
            var address = string.IsNullOrWhiteSpace(m_listenAddress) ? IPAddress.Any : IPAddress.Parse(m_listenAddress);
            m_listener = new TcpListener(address, m_port);
            m_listener.Start();
            logger.LogInformation("Waiting for the PMS on {Ip}:{Port}", address, LocalPort);
            base.Start();
        }

        public override void Stop()
        {
            StopEvent.Set();
            try
            {
                m_listener?.Stop();
                Disconnect();
                base.Stop();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error when stopping the server");
            }
        }

        /// <summary>
        /// The listening address is fixed at start, so a new one takes effect only after a restart.
        /// </summary>
        public override void SetRemoteAddress(string str)
        {
            logger.LogInformation("IP address has to be updated to {Ip}. PLEASE, RESTART THE SERVICE!", str);
        }

        /// <summary>
        /// Each disconnect clears the remote address, raises Disconnected and waits for the next
        /// connection. Start calls this too, which takes the first one.
        /// </summary>
        protected override void OnDisconnect()
        {
            NotifyOfDisconnection();
            AcceptClient();
        }

        private async void AcceptClient()
        {
            while (Running)
            {
                try
                {
                    Socket socket = await m_listener.AcceptSocketAsync();
                    if (!Running)
                    {
                        socket.Dispose();
                        return;
                    }
                    logger.LogInformation("PMS connected from {Ip}", socket.RemoteEndPoint);
                    lock (Sync)
                    {
                        RemoteAddress = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
                    }
                    SetSocket(socket, true);
                    return;
                }
                catch (Exception e)
                {
                    if (!Running)
                        return;
                    logger.LogError(e, "Error when accepting the PMS connection");
                    StopEvent.WaitOne(1000);
                }
            }
        }

        protected override bool SendMessage(Socket socket, object msg)
        {
            if (msg is string)
                msg = Encoding.UTF8.GetBytes(msg.ToString());

            return SendPacket(socket, msg as byte[]);
        }

        /// <summary>
        /// Same framing as the client: a buffer that does not start with STX is dropped whole, an
        /// incomplete frame waits for more bytes, and true is returned while frames remain.
        /// </summary>
        protected override bool ProcessBuffer()
        {
            if (Buffer[0] != STX_FLAG)
            {
                logger.LogError("Invalid packet starting with byte {Value} instead of STX, discarding {Offset} bytes...", Buffer[0], Offset);
                Offset = 0;
                return false;
            }

            int etx = Array.IndexOf(Buffer, ETX_FLAG, 1, Offset - 1);
            if (etx < 0)
            {
                logger.LogInformation("Not enough data in the buffer");
                return false;
            }

            var frame = Encoding.UTF8.GetString(Buffer, 1, etx - 1);
            var obj = ReadMyPms(frame);
            if (obj != null)
                IncomingMessages.Enqueue(obj);
            else
                logger.LogInformation("Message {Frame} is not supported", frame);

            int pos = etx + 1;
            if (pos == Offset)
            {
                Offset = 0;
                return false;
            }
            return ParseAgain(pos);
        }

        /// <summary>The MyPmsObj of one frame's text, or null when the function or the extension is missing or unknown.</summary>
        internal static MyPmsObj ReadMyPms(string frame)
        {
            var fields = frame.Split('|');
            if (fields.Length < 2 || !Enum.TryParse(fields[0].Trim(), true, out FctType fct) || !Enum.IsDefined(fct)
                || string.IsNullOrWhiteSpace(fields[1]))
                return null;

            var obj = new MyPmsObj(fct, fields[1].Trim());
            for (int i = 2; i < fields.Length; i++)
            {
                int eq = fields[i].IndexOf('=');
                if (eq > 0)
                    obj.Variables[fields[i][..eq].Trim().ToUpperInvariant()] = fields[i][(eq + 1)..];
            }
            return obj;
        }
    }
}
