/*
 * Declares the members a client connection must offer, with every protocol message typed only as
 * the protobuf-net IExtensible interface. Callers send messages through RequestAsync, and
 * server-pushed messages arrive through ServerEvent via the delegate declared below.
 */
using System;
using System.Threading.Tasks;
using MyPhone.Notifications;
using ProtoBuf;

namespace MyPhoneClientChannelNet.Interfaces
{
    public interface IClientChannel
    {
        event ServerEventHandler ServerEvent;

        event ChannelErrorHandler Error;

        event EventHandler Connected;

        event EventHandler Disconnected;

        event EventHandler<LoginInfoEventArgs> LoggedIn;

        /// <summary>
        /// The request and the reply are both typed only as IExtensible, so callers must cast the
        /// reply to the message type they expect.
        /// </summary>
        Task<IExtensible> RequestAsync(IExtensible request);

        Task<LoginInfo> LoginAsync(string user, string password);

        void LoginWithToken(Uri uri, string sessionId, string pass);

        bool Logout();

        Task<bool> LogoutAsync();

        bool IsAuthenticated { get; }

        string SessionId { get; }

        bool IsConnected { get; }

        bool Reconnect();

        int AddpTimeout { get; set; }

        long NotificationBytesReceived { get; }

        long ServiceBytesReceived { get; }

        long ServiceBytesSent { get; }

        string ClientInfo { get; set; }

        string ClientVersion { get; set; }

        Version MinimalProtocolVersion { get; set; }

        Version MinimalPbxVersion { get; set; }

        int LicenseType { get; }
    }

    /// <summary>
    /// Handlers receive each server message untyped and must check its concrete type before reading
    /// it.
    /// </summary>
    public delegate void ServerEventHandler(object sender, IExtensible message);
}
