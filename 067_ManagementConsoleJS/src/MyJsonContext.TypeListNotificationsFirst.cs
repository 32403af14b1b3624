using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using Integration.Microsoft365.Notifications.Models;
using XAPI.Models;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ManagementConsoleJS
{
    [JsonSerializable(typeof(LifecycleNotificationRoot))]
    [JsonSerializable(typeof(NotificationRoot<PlainResourceData>))]
    [JsonSerializable(typeof(AuthResponse))]
    [JsonSerializable(typeof(CaptureSettings))]
    [JsonSerializable(typeof(CallControlResultResponse))]
    [JsonSerializable(typeof(CallParticipant[]))]
    [JsonSerializable(typeof(CallParticipant))]
    [JsonSerializable(typeof(CallControlRequest))]
    [JsonSerializable(typeof(DTMFDialogueRequest))]
    [JsonSerializable(typeof(DNCallControlResultResponse))]
    [JsonSerializable(typeof(DNDevice[]))]
    [JsonSerializable(typeof(DNDevice))]
    [JsonSerializable(typeof(DNInfo[]))]
    [JsonSerializable(typeof(DNInfo))]
    [JsonSerializable(typeof(DNCallParticipant[]))]
    [JsonSerializable(typeof(DNCallParticipant))]
    [JsonSerializable(typeof(LoginFingerprintVM))]
    [JsonSerializable(typeof(RestorePassword))]
    [JsonSerializable(typeof(LoginViewModel))]
    [JsonSerializable(typeof(LogMessageVM))]
    [JsonSerializable(typeof(Microsoft365ProvisionData))]
    partial class MyJsonContext : JsonSerializerContext
    {
    }
}
