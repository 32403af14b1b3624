using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using Integration.Microsoft365.Notifications.Models;
using System.Text.Json.Serialization;
using XAPI.Models;

namespace ManagementConsoleJS
{
    [JsonSerializable(typeof(LogMessageVM))]
    [JsonSerializable(typeof(LifecycleNotificationRoot))]
    [JsonSerializable(typeof(RestorePassword))]
    [JsonSerializable(typeof(DTMFDialogueRequest))]
    [JsonSerializable(typeof(CallControlRequest))]
    [JsonSerializable(typeof(LoginFingerprintVM))]
    [JsonSerializable(typeof(Microsoft365ProvisionData))]
    [JsonSerializable(typeof(NotificationRoot<PlainResourceData>))]
    [JsonSerializable(typeof(AuthResponse))]
    [JsonSerializable(typeof(LoginViewModel))]
    [JsonSerializable(typeof(CaptureSettings))]
    [JsonSerializable(typeof(CallControlResultResponse))]
    [JsonSerializable(typeof(CallParticipant[]))]
    [JsonSerializable(typeof(CallParticipant))]
    [JsonSerializable(typeof(DNCallControlResultResponse))]
    [JsonSerializable(typeof(DNCallParticipant[]))]
    [JsonSerializable(typeof(DNCallParticipant))]
    [JsonSerializable(typeof(DNDevice[]))]
    [JsonSerializable(typeof(DNDevice))]
    [JsonSerializable(typeof(DNInfo[]))]
    [JsonSerializable(typeof(DNInfo))]
    partial class MyJsonContext : JsonSerializerContext { }
}
