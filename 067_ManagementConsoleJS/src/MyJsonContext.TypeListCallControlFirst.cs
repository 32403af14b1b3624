using System.Text.Json;
using System.Text.Json.Serialization;
using Integration.Microsoft365.Notifications.Models;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using XAPI.Models;

namespace ManagementConsoleJS
{
    [JsonSerializable(typeof(CallControlRequest))]
    [JsonSerializable(typeof(DTMFDialogueRequest))]
    [JsonSerializable(typeof(LogMessageVM))]
    [JsonSerializable(typeof(DNInfo))]
    [JsonSerializable(typeof(DNInfo[]))]
    [JsonSerializable(typeof(NotificationRoot<PlainResourceData>))]
    [JsonSerializable(typeof(DNDevice))]
    [JsonSerializable(typeof(DNDevice[]))]
    [JsonSerializable(typeof(DNCallControlResultResponse))]
    [JsonSerializable(typeof(DNCallParticipant))]
    [JsonSerializable(typeof(DNCallParticipant[]))]
    [JsonSerializable(typeof(LifecycleNotificationRoot))]
    [JsonSerializable(typeof(AuthResponse))]
    [JsonSerializable(typeof(LoginViewModel))]
    [JsonSerializable(typeof(CaptureSettings))]
    [JsonSerializable(typeof(CallControlResultResponse))]
    [JsonSerializable(typeof(CallParticipant))]
    [JsonSerializable(typeof(CallParticipant[]))]
    [JsonSerializable(typeof(LoginFingerprintVM))]
    [JsonSerializable(typeof(RestorePassword))]
    [JsonSerializable(typeof(Microsoft365ProvisionData))]
    internal partial class MyJsonContext : JsonSerializerContext
    {
    }
}
