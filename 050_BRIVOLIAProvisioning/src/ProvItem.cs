/*
 * Records one extension's provisioning file or secret key; GetPhoneDevice returns the extension's
 * device whose GetPhoneDeviceId equals DeviceId, or null.
 */
using System.Linq;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Provisioning;

using Extension = SOLLAVEX.Configuration.Extension;

public class ProvItem
{
    public required string ExtNumber { get; init; }
    public required int DeviceId { get; init; }
    public required int FileIndex { get; init; }
    public required string? Secret { get; init; }
    public required string? FileName { get; init; }

    public static PhoneDevice? GetPhoneDevice(int deviceId, Extension? ext)
        => ext?.PhoneDevices.FirstOrDefault(pd => pd.GetPhoneDeviceId() == deviceId);
}
