using Integration.Microsoft365.Notifications.Models;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using System.Text.Json.Serialization;
using XAPI.Models;

namespace ManagementConsoleJS
{
	[JsonSerializable(typeof(LoginViewModel))]
	[JsonSerializable(typeof(AuthResponse))]
	[JsonSerializable(typeof(LoginFingerprintVM))]
	[JsonSerializable(typeof(RestorePassword))]
	[JsonSerializable(typeof(LogMessageVM))]
	[JsonSerializable(typeof(CaptureSettings))]
	[JsonSerializable(typeof(Microsoft365ProvisionData))]
	[JsonSerializable(typeof(NotificationRoot<PlainResourceData>))]
	[JsonSerializable(typeof(LifecycleNotificationRoot))]
	[JsonSerializable(typeof(XAPI.Models.CallControlResultResponse))]
	[JsonSerializable(typeof(XAPI.Models.CallParticipant))]
	[JsonSerializable(typeof(XAPI.Models.CallParticipant[]))]
	[JsonSerializable(typeof(DNInfo))]
	[JsonSerializable(typeof(DNInfo[]))]
	[JsonSerializable(typeof(DNDevice))]
	[JsonSerializable(typeof(DNDevice[]))]
	[JsonSerializable(typeof(DNCallParticipant))]
	[JsonSerializable(typeof(DNCallParticipant[]))]
	[JsonSerializable(typeof(DNCallControlResultResponse))]
	[JsonSerializable(typeof(CallControlRequest))]
	[JsonSerializable(typeof(DTMFDialogueRequest))]

	internal partial class MyJsonContext : JsonSerializerContext
	{
	}
}
