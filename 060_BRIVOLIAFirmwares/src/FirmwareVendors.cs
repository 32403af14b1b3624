/*
 * Vendor names as they stand in the firmware catalogue and as folder names under the firmware
 * folders (lower case).
 */
namespace _BRIVOLIA.Firmwares;

public static class FirmwareVendors
{
    public const string snom = "snom";
}
