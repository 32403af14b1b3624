/*
 * Describes one remote server: its address, port, location, zone and secret, an enabled flag, a
 * settable status and a runner task with its own cancellation source. Init hands it its
 * configuration row, the owning manager and a session; Start and Stop drive it, and the On
 * callbacks mark connecting, connected, disconnected and each received command.
 */
using Newtonsoft.Json.Linq;
namespace McuRouter
{

    public interface IRemoteService
    {
        string Host { get; }
        string Ip { get; }
        Int32 Port { get; }
        bool Enabled { get; }
        string? Country { get; }
        string? CityName { get; }
        string? CountryName { get; }
        double? Latitude { get; }
        double? Longitude { get; }
        bool ManualGeo { get; }
        string? Zone { get; }
        string? Secret { get; }

        Task RunnerTask { get; }
        bool WaitForFirstCommand { get; set; }
        CancellationTokenSource ItemTokenSource { get; }
        RemoteServiceStatus Status { get; set; }
        IRemoteServiceManager RemoteServiceManager { get; }
        void Init(JObject jo, IRemoteServiceManager remoteServiceManager, RemoteServiceSession remoteServiceSession);
        void Start();
        void Stop();

        JObject ToJson();
        Task TrySendAsync(JObject jo);
        bool IsDifferent(IRemoteService t);

        Task OnConnecting();
        Task OnConnected();
        /// <summary>
        /// Unlike the other callbacks it returns a bool, and it receives the close status message.
        /// </summary>
        Task<bool> OnDisconnected(string closeStatusMessage);
        Task OnReceivedCommand(JObject jo);

        void UpdateGeolocation(JObject row);

        string ToLogString();
        void UpdatePropertiesFrom(IRemoteService t);
    }


}
