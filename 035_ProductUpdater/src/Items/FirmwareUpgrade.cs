/*
 * Carries one firmware upgrade request for a set of devices. Six members are marked Required for
 * data-annotation validation, and the remaining ones carry optional details, choices and flags.
 */
using System.ComponentModel.DataAnnotations;

using _BRIVOLIA.Firmwares;

namespace ProductUpdater.Items;

public class FirmwareUpgrade
{
    [Required]
    public string[] Ids { get; set; }

    [Required]
    public string[] Macs { get; set; }

    [Required]
    public string Vendor { get; set; }

    [Required]
    public string Model { get; set; }

    [Required]
    public string Version { get; set; }

    [Required]
    public string Revision { get; set; }

    public string? Info { get; set; }

    public string DeviceVersion { get; set; }

    public FirmwareAlternative[] Alternatives { get; set; }

    public string SelectedVersion { get; set; }

    public string UserAgent { get; set; }

    public bool IsOutOfDate { get; set; }

    public bool IsSelected { get; set; }
}
