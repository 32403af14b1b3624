using System.Runtime.InteropServices;

namespace GenericUtilsNet
{
    /// <summary>The running platform, behind an interface so that services can be handed another one.</summary>
    public interface IRuntimeInformationService
    {
        bool IsOSPlatform(OSPlatform osPlatform);
    }

    public class RuntimeInformationService : IRuntimeInformationService
    {
        public bool IsOSPlatform(OSPlatform osPlatform) => RuntimeInformation.IsOSPlatform(osPlatform);
    }
}
