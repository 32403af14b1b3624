/*
 * Defines the client side of the server connection. It covers login by password or token, logout,
 * reconnect, request and reply messaging, and events for server messages, errors, connection
 * changes and login. It also exposes byte counters, version limits and client identity settings.
 */
using MyPhone.Notifications;
using ProtoBuf;
using System;
using System.Threading.Tasks;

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
        /// Sends one protobuf message and completes with the reply as IExtensible, which the caller
        /// casts to the type it expects.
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
        /// <summary>
        /// The traffic counters are long, so they do not overflow the way an int would after about
        /// 2 GB of traffic.
        /// </summary>
        long NotificationBytesReceived { get; }
        long ServiceBytesReceived { get; }
        long ServiceBytesSent { get; }
        string ClientInfo { get; set; }
        string ClientVersion { get; set; }
        Version MinimalProtocolVersion { get; set; }
        Version MinimalPbxVersion { get; set; }
        int LicenseType { get; }
    }
    public delegate void ChannelErrorHandler(object sender, ChannelErrorArgs args);
    /// <summary>
    /// ServerEvent hands each server message to its handlers as IExtensible, with the channel as
    /// the sender.
    /// </summary>
    public delegate void ServerEventHandler(object sender, IExtensible message);

}
