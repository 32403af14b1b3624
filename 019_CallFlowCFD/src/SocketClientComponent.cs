/*
 * Sends one text message to a remote server over TCP or UDP as a single step of a call flow, and
 * can keep the server's reply. When Start runs, ExecuteStart first refreshes Host, Port and Data
 * from any expression handlers the flow supplied. It then hands off to the TCP or UDP routine, and
 * both routines read those properties and write Response. Response is cleared at the start of
 * every run, so it only ever holds the reply from the latest run. The other call events return
 * MoveToNextComponent.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class SocketClientComponent : AbsComponent
    {
        //PURPOSE               : VALUE TO HOLD THE HOST NAME OR IP ADDRESS OF THE REMOTE SERVER
        public string Host { get; set; } = string.Empty;
        //PURPOSE               : VALUE USED TO HOLD THE PORT THAT WE WILL USE TO CONNECT TO THR REMOTE SERVER
        public int Port { get; set; } = -1;
        //PURPOSE               : THIS IS THE DATA IS VALUE WE WILL SEND TO THE REMOTE SERVER
        public string Data { get; set; } = string.Empty;
        //PURPOSE               : THIS IS THE RESPONSE RECEIVED FROM THE REMOTE SERVER
        public string Response { get; private set; } = string.Empty;

        /// <summary>
        /// Only forwards its arguments to the base component; Host, Port, Data and the handlers are
        /// set afterwards through properties.
        /// </summary>
        public SocketClientComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader)
        {
        }
        //PURPOSE               : THIS PROPERTY WILL CONTAIN THE CONNECTION TYPE  
        public ConnectionTypes ConnectionType { get; set; }

        //PURPOSE               : THIS PROPERTY IDENTIFIES IF WE ARE GOING TO WAIT FOR A RESPONSE
        public bool WaitForResponse { set; get; }
        //PURPOSE               : HOW LONG WE WAIT FOR THE RESPONSE IN MILLISECONDS, -1 WAITS WITHOUT LIMIT
        public int Timeout { set; get; } = 30000;
        //PURPOSE               : THIS IS THE VALUE USED TO HOLD THE SERVERS HOSTNAME OR IP ADDRESS
        public StringExpressionHandler HostHandler { set { hostHandler = value; } }
        //PURPOSE               : THIS IS THE VALUE USED TO HOLD THE SERVERS PORT
        public IntegerExpressionHandler PortHandler { set { portHandler = value; } }
        //PURPOSE               : THIS WILL BE THE DATA SENT TO THE REMOTE SERVER
        public StringExpressionHandler DataHandler { set { dataHandler = value; } }
        //PURPOSE               : HANDLER USED TO GET DATA FROM HOST REGARDLESS OF IF IT BE A STRING EXPRESSION OR A VARIABLE VALUE
        private StringExpressionHandler hostHandler = null;
        //PURPOSE               : VALUE USED TO HOLD THE PORT THAT WE WILL USE TO CONNECT TO THR REMOTE SERVER
        private IntegerExpressionHandler portHandler = null;
        //PURPOSE               : HANDLER USED TO GET DATA FROM DATA REGARDLESS OF IF IT BE A STRING EXPRESSION OR A VARIABLE VALUE
        private StringExpressionHandler dataHandler = null;

        //PURPOSE               : THIS IS THE SOCKET CLIENT PROTOCOL
        public enum ConnectionTypes
        {
            TCP,
            UDP
        }

        //PURPOSE               : THIS CONFIGURES THE CLIENT TO RUN USING A TCP CONNECTION
        private async Task ConnectUsingTcp()
        {
            //-- CREATE THE CLIENT
            using TcpClient client = new TcpClient();

            //-- CONNECT TO THE SERVER
            await client.ConnectAsync(Host, Port);
            //-- GET THE STREAM 
            using NetworkStream stream = client.GetStream();
            //-- SEND THE DATA AS A BYTE ARRAY
            byte[] dataByteArray = Encoding.UTF8.GetBytes(Data);
            //-- WRITE THE DATA ACROSS THE NETWORK
            await stream.WriteAsync(dataByteArray);

            //-- IF WE SHOULD WAIT FOR A RESPONSE, RECEIVE THE DATA AND SET IT TO THE VARIABLE
            if (WaitForResponse)
            {
                // The reply is built up one string per read and is assigned to Response only once
                // reading stops.
                string result = string.Empty;
                //-- GET THE RECEIVE BUFFER SIZE
                dataByteArray = new byte[client.ReceiveBufferSize];
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(dataByteArray.Length)];
                //-- RECEIVE A CHUNK OF DATA AT A TIME
                //-- SET IT TO THE RESULT VARIABLE
                int bytesRead = 0;
                // Reading continues only while a read fills the whole buffer, and any shorter read
                // ends the loop. With an 8192-byte receive buffer, reads returning 8192 and then
                // 1808 bytes give a 10000-byte reply. A read of 0 bytes, as when the server closes
                // the connection, also stops the loop at once. A reply not read in full within
                // Timeout cancels the read, and that exception ends the step.
                using CancellationTokenSource timeout = new CancellationTokenSource(Timeout);
                do
                {
                    //-- READ AMOUNT OF DATA
                    bytesRead = await stream.ReadAsync(dataByteArray, timeout.Token);
                    //-- APPEND IT TO THE RESULT VARIABLE
                    int charCount = decoder.GetChars(dataByteArray, 0, bytesRead, chars, 0, bytesRead != dataByteArray.Length);
                    result += new string(chars, 0, charCount);
                }
                //-- KEEP READING UNTIL THE COUNT IS THE REACHED THE BUFFER SIZE
                while (bytesRead == dataByteArray.Length);
                //-- SET THE RESPONSE VARIABLE
                Response = result;
            }
        }
        //PURPOSE               : THIS CONFIGURES THE CLIENT TO RUN USING A UDP CONNECTION
        private async Task ConnectUsingUdp()
        {
            using UdpClient client = new UdpClient();
            //-- SEND THE DATA ALONG WITH THE HOST AND THE PORT
            byte[] dataInByteArray = System.Text.Encoding.UTF8.GetBytes(Data);
            int dataLength = dataInByteArray.Length;

            // UDP has no connect step: the whole payload goes out as a single datagram addressed
            // to Host and Port.
            await client.SendAsync(dataInByteArray, dataLength, Host, Port);
            //-- IF WE NEED THE RESPONSE WAIT FOR IT
            //-- SET IT TO THE RESPONSE VARIABLE
            if (WaitForResponse)
            {
                // Waits for the next datagram that reaches this client's local port and takes its
                // whole buffer as the reply; only one datagram is read. With none within Timeout,
                // the receive is cancelled and that exception ends the step.
                using CancellationTokenSource timeout = new CancellationTokenSource(Timeout);
                UdpReceiveResult response = await client.ReceiveAsync(timeout.Token);

                Response = Encoding.UTF8.GetString(response.Buffer);
            }
        }
        //PURPOSE               : EXECUTE THE STEPS REQUIRED
        private async Task<EventResults> ExecuteStart()
        {
            //-- CLEAR THE RESPONSE VARIABLE PRIOR TO RE USE
            Response = string.Empty;

            //--  GET THE HOST INFORMATION
            if (hostHandler != null)
            {
                // A handler, when set, overrides Host on every run; without one, whatever was
                // assigned to Host directly is used.
                Host = hostHandler();
            }

            //-- GET THE PORT INFORMATION
            if (portHandler != null)
            {
                // Port follows the same rule: the handler result replaces any value assigned
                // directly.
                Port = portHandler();
            }
            //-- GETS THE DATA THAT WILL BE SENT TO THE REMOTE SERVER
            if (dataHandler != null)
            {
                // Data follows the same rule, and both senders encode it as UTF-8 before sending.
                Data = dataHandler();
            }

            //-- LOG THAT WE ARE RUNNING, ALONG WITH WHAT WE PASSED INTO IT
            logFormatter.Trace("Start executing component with connectionType='" + ConnectionType.ToString() + "' - host='" + Host + "' - port='" + Port.ToString() + "' - data='" + Data + "'");

            //-- MAKE THE CALL
            if (ConnectionType == ConnectionTypes.TCP)
            {
                // Any ConnectionType other than TCP takes the UDP path. Errors from connecting,
                // sending or reading are not caught here, so they leave the method before the end
                // trace and the return.
                await ConnectUsingTcp();
            }
            else
            {
                await ConnectUsingUdp();
            }

            // When WaitForResponse is false this logs an empty response, since Response was
            // cleared at the start.
            logFormatter.Trace("End executing component with response: " + Response);
            //-- RETURN THE NEXT COMPONENT
            return EventResults.MoveToNextComponent;
        }
        /// <summary>
        /// Both Start overloads run the same steps, so the step behaves the same whichever one the
        /// flow invokes.
        /// </summary>
        public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            //-- RUN THE EXECUTION
            return await ExecuteStart();
        }
        public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            //-- RUN THE EXECUTION
            return await ExecuteStart();
        }

        /// <summary>
        /// A digit pressed while this step runs does not change its outcome; the flow still moves
        /// on.
        /// </summary>
        public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            return IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnPromptPlayed", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnTransferFailed", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            return IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);
        }

        /// <summary>
        /// Unlike the other events, call termination goes through ProcessEventWithResult, though
        /// the result given is still MoveToNextComponent.
        /// </summary>
        public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            return IgnoreEventWithResult("OnTimeout", EventResults.MoveToNextComponent);
        }
    }
}
