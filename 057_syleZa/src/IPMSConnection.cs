/*
 * One link to the PMS, client or server side: started and stopped by MessageHandler, which queues
 * outgoing messages with SendMessage and hears of each connection and disconnection through the
 * events. The remote address is the PMS's address while a connection exists.
 */
using System;

namespace syleZa
{
    internal interface IPMSConnection
    {
        event EventHandler Connected;
        event EventHandler Disconnected;

        bool IsConnected { get; }

        void Start();
        void Stop();
        void SendMessage(object msg);
        string GetRemoteAddress();
        void SetRemoteAddress(string str);
    }
}
