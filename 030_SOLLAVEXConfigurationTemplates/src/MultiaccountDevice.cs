/*
 * Data records for a multi-line FXS gateway: the device with its settings and lines, one line per
 * key, and the event arguments that carry a device in a change notice. As records they compare by
 * value, but their array and dictionary members compare by reference.
 */
using System;
using System.Collections.Generic;

namespace SOLLAVEX.Configuration.Templates;

/// <summary>
/// Device with multiple lines (FXS) that serve many users.
/// </summary>
public record MultiaccountDevice
{
    public MultiaccountDevice()
    {
        FxsLines = Array.Empty<MultiaccountDeviceLine>();
        Provisioning = new MultiaccountDeviceProvisioning();
    }

    /// <summary>
    /// Sets the original address before any MacAddress assignment, so later changes to MacAddress
    /// never replace it.
    /// </summary>
    public MultiaccountDevice(string originalMacAddress) : this()
    {
        OriginalMacAddress = originalMacAddress;
    }

    public string OriginalMacAddress { get; private set; } = string.Empty;
    private string _macAddress = string.Empty;

    public string MacAddress
    {
        get { return _macAddress; }
        // OriginalMacAddress is filled only while it is empty: on a new device, setting MacAddress
        // to "A" sets both to "A", and then setting "B" changes only MacAddress.
        set
        {
            _macAddress = value;
            if (string.IsNullOrEmpty(OriginalMacAddress))
                OriginalMacAddress = value;
        }
    }
    public string Group { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Set independently of the length of FxsLines, which starts as an empty array.
    /// </summary>
    public int FxsLineCount { get; set; }
    public MultiaccountDeviceLine[] FxsLines { get; set; }
    public string Brand { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public Dictionary<string, string> VariableChoices { get; set; } = new();
    public string[] Codecs { get; set; } = Array.Empty<string>();
    public string TimeZone { get; set; } = string.Empty;
    public MultiaccountDeviceProvisioning Provisioning { get; set; }
    public string? RpsKey { get; set; }

    /// <summary>A copy of the device no longer assigned to the group numbered <paramref name="group"/>.</summary>
    public MultiaccountDevice WithGroupRemoved(string group) => Group == group ? this with { Group = string.Empty } : this;
    public string? RpsExpires { get; set; }
}

public record MultiaccountDeviceLine
{
    public MultiaccountDeviceLine()
    {
        Number = string.Empty;
    }

    public int Key { get; set; }
    public string Number { get; set; }
    /// <summary>
    /// A line whose number is null or empty counts as empty, which is the state right after
    /// construction.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(Number);
}

/// <summary>
/// Helper service arguments for device setup affecting many lines (FXS).
/// </summary>
public class MultiaccountDeviceNotificationEventArgs : EventArgs
{
    public readonly MultiaccountDevice MultiaccountDevice;
    /// <summary>
    /// The constructor is internal, so only this assembly can create these arguments.
    /// </summary>
    internal MultiaccountDeviceNotificationEventArgs(MultiaccountDevice multiaccountDevice) => MultiaccountDevice = multiaccountDevice;
}
