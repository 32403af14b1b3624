using System.Text.Json;
using System.Text.Json.Serialization;
using Integration.Microsoft365.Notifications.Models;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;

namespace ManagementConsoleJS;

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
[JsonSerializable(typeof(XAPI.Models.CallControlResultResponse))]
[JsonSerializable(typeof(XAPI.Models.CallParticipant[]))]
[JsonSerializable(typeof(XAPI.Models.CallParticipant))]
[JsonSerializable(typeof(DNCallControlResultResponse))]
[JsonSerializable(typeof(DNCallParticipant[]))]
[JsonSerializable(typeof(DNCallParticipant))]
[JsonSerializable(typeof(DNDevice[]))]
[JsonSerializable(typeof(DNDevice))]
[JsonSerializable(typeof(DNInfo[]))]
[JsonSerializable(typeof(DNInfo))]
internal partial class MyJsonContext : JsonSerializerContext { }
