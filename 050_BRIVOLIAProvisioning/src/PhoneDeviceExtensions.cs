/*
 * Derives a device id by XOR-ing the hash codes of a device's MAC, template file name and two
 * provisioning file names.
 */
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Provisioning;

public static class PhoneDeviceExtensions
{
    public static int GetPhoneDeviceId(this PhoneDevice pd)
    {
        return pd.ProvisioningFilename.GetHashCode()
               ^ pd.MAC.GetHashCode()
               ^ pd.ProvisioningFilename2.GetHashCode()
               ^ pd.TemplateFilename.GetHashCode();
    }
}
