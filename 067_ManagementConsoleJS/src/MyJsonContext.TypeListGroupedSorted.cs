using Integration.Microsoft365.Notifications.Models;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using System.Text.Json;
using System.Text.Json.Serialization;
using XAPI.Models;


namespace ManagementConsoleJS
{
    [JsonSerializable(typeof(LifecycleNotificationRoot))]
    [JsonSerializable(typeof(NotificationRoot<PlainResourceData>))]

    [JsonSerializable(typeof(AuthResponse))]

    [JsonSerializable(typeof(CallControlRequest))]
    [JsonSerializable(typeof(DNCallControlResultResponse))]
    [JsonSerializable(typeof(DNCallParticipant))]
    [JsonSerializable(typeof(DNCallParticipant[]))]
    [JsonSerializable(typeof(DNDevice))]
    [JsonSerializable(typeof(DNDevice[]))]
    [JsonSerializable(typeof(DNInfo))]
    [JsonSerializable(typeof(DNInfo[]))]
    [JsonSerializable(typeof(DTMFDialogueRequest))]


    [JsonSerializable(typeof(CaptureSettings))]
    [JsonSerializable(typeof(LoginFingerprintVM))]
    [JsonSerializable(typeof(LoginViewModel))]
    [JsonSerializable(typeof(LogMessageVM))]
    [JsonSerializable(typeof(Microsoft365ProvisionData))]
    [JsonSerializable(typeof(RestorePassword))]

    [JsonSerializable(typeof(CallControlResultResponse))]
    [JsonSerializable(typeof(CallParticipant))]
    [JsonSerializable(typeof(CallParticipant[]))]
    internal partial class MyJsonContext : JsonSerializerContext
    {
    }
}
