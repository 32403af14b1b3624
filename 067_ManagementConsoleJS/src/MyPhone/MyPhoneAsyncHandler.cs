/*
 * Adapts a channel writer to the notification handler: byte notifications are queued as they are,
 * and a null payload queues the text ADDP instead. Stopping queues NOT AUTH and then completes the
 * writer, so the reader drains that line and ends.
 */
using MyPhoneServer.Http;
using System.Threading.Channels;
using System;

namespace ManagementConsoleJS.MyPhone;

public class MyPhoneAsyncHandler : IMyPhoneAsyncHandler
{
    public MyPhoneAsyncHandler(ChannelWriter<object> packets)
    {
        _packets = packets;
    }

    public bool SendNotification(byte[] bytes)
    {
        return bytes != null ? _packets.TryWrite(bytes) : _packets.TryWrite("ADDP");
    }

    public void SendStart()
    {
        _packets.TryWrite("START");
    }

    public void SendStop()
    {
        _packets.TryWrite("NOT AUTH");
        _packets.Complete();
    }

    private readonly ChannelWriter<object> _packets;
}
