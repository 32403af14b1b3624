/*
 * Contracts for serving an external call flow application. Each service method takes the
 * application ID and returns a tuple of an int and the requested result, such as DN info, devices,
 * participants, streams or call control responses. A delivery object carries an application's ID,
 * secret and DN map, pushes events to it, and runs its WebSocket loop. That loop receives the
 * service instance itself, so it can call back into the service while the socket is open, until
 * the cancellation token fires.
 */
using ManagementConsoleJS.Models.CallControl;
using System.Threading.Tasks;

namespace ManagementConsoleJS.Services
{
    public interface IExternalCallFlowAppHookDelivery
    {
        string AppID { get; }
        string Secret { get; }
        /// <summary>
        /// A concurrent dictionary, so it can be read and updated from several threads at once; the
        /// setter also lets the whole map be swapped.
        /// </summary>
        System.Collections.Concurrent.ConcurrentDictionary<int, string> DNs { get; set; }
        void DeliverNextUpdate(ExternalCallFlowAppHookEvent thedata);
        Task RunWebSocketAsync(ExternalCallFlowService externalCallFlowService, System.Net.WebSockets.WebSocket ws, System.Threading.CancellationToken token);
    }

    public interface IExternalCallFlowService
    {
        Task RunWebSocketAsync(string appID, System.Net.WebSockets.WebSocket ws, System.Threading.CancellationToken ct);
        Task<(int, System.IO.Stream)> GetRTStreamAsync(string appID, string dnnumber, int participant_id);
        /// <summary>
        /// The inbound stream comes from the web caller and is tied to one participant on one DN.
        /// </summary>
        Task<(int, object)> PostRTStreamAsync(string appID, string dnnumber, int participant_id, System.IO.Stream fromWeb);
        (int, DNInfo[]) GetFullInfo(string appID);
        (int, DNInfo) GetDNInfo(string appID, string dnnumber);
        (int, DNDevice[]) GetDNDevices(string appID, string dnnumber);
        (int, DNDevice) GetDNDevice(string appID, string dnnumber, string deviceid);
        (int, DNCallParticipant[]) GetDNParticipants(string appID, string dnnumber);
        (int, DNCallParticipant) GetDNParticipant(string appID, string dnnumber, int participant_id);
        Task<(int, DNCallControlResultResponse)> MakeCallFromDNAsync(string appID, string dnnumber, CallControlRequest request);
        Task<(int, DNCallControlResultResponse)> MakeCallFromDNDeviceAsync(string appID, string dnnumber, string deviceid, CallControlRequest request);
        Task<(int, DNCallControlResultResponse)> ControlParticipantAsync(string appID, string dnnumber, int participant_id, string method, CallControlRequest request);
    }
}
