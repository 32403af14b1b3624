using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using System.Text.Json.Serialization;
using XAPI.Models;

namespace ManagementConsoleJS
{
    [JsonSerializable(typeof(LoginViewModel))]
    [JsonSerializable(typeof(RestorePassword))]
    [JsonSerializable(typeof(CaptureSettings))]
    [JsonSerializable(typeof(AuthResponse))]
    [JsonSerializable(typeof(LoginFingerprintVM))]

    [JsonSerializable(typeof(LogMessageVM))]

    [JsonSerializable(typeof(CallControlResultResponse))]
    [JsonSerializable(typeof(CallParticipant))]
    [JsonSerializable(typeof(CallParticipant[]))]
    [JsonSerializable(typeof(CallControlRequest))]

    [JsonSerializable(typeof(DNCallControlResultResponse))]
    [JsonSerializable(typeof(DNCallParticipant))]
    [JsonSerializable(typeof(DNCallParticipant[]))]
    [JsonSerializable(typeof(DNDevice))]
    [JsonSerializable(typeof(DNDevice[]))]
    [JsonSerializable(typeof(DNInfo))]
    [JsonSerializable(typeof(DNInfo[]))]
    [JsonSerializable(typeof(DTMFDialogueRequest))]

    [JsonSerializable(typeof(Microsoft365ProvisionData))]
    [JsonSerializable(typeof(Integration.Microsoft365.Notifications.Models.NotificationRoot<Integration.Microsoft365.Notifications.Models.PlainResourceData>))]
    [JsonSerializable(typeof(Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot))]

    internal partial class MyJsonContext : JsonSerializerContext
    {
    }
}
