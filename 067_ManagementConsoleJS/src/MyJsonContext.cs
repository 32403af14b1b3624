using System.Text.Json.Serialization;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using XAPI.Models;

namespace ManagementConsoleJS;

[JsonSerializable(typeof(LogMessageVM))]
[JsonSerializable(typeof(Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot))]
[JsonSerializable(typeof(RestorePassword))]
[JsonSerializable(typeof(DTMFDialogueRequest))]
[JsonSerializable(typeof(CallControlRequest))]
[JsonSerializable(typeof(LoginFingerprintVM))]
[JsonSerializable(typeof(Microsoft365ProvisionData))]
[JsonSerializable(typeof(Integration.Microsoft365.Notifications.Models.NotificationRoot<Integration.Microsoft365.Notifications.Models.PlainResourceData>))]
[JsonSerializable(typeof(AuthResponse))]
[JsonSerializable(typeof(LoginViewModel))]
[JsonSerializable(typeof(CaptureSettings))]
[JsonSerializable(typeof(CallControlResultResponse))]
[JsonSerializable(typeof(CallParticipant[]))]
[JsonSerializable(typeof(DNCallControlResultResponse))]
[JsonSerializable(typeof(DNCallParticipant[]))]
[JsonSerializable(typeof(DNDevice[]))]
[JsonSerializable(typeof(DNInfo[]))]
[JsonSerializable(typeof(DNInfo))]
[JsonSerializable(typeof(DNCallParticipant))]
[JsonSerializable(typeof(DNDevice))]
[JsonSerializable(typeof(CallParticipant))]
internal partial class MyJsonContext : JsonSerializerContext
{
}
