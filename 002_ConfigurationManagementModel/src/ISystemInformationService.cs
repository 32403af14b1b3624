/*
 * Contract for reading CPU usage history and current usage, memory, and disk info for a path.
 */
using ExtensionUtils;

namespace ConfigurationManagementModel
{
	public interface ISystemInformationService
	{
		object[] GetCpuUsageHistory();

		double GetCurrentCpuUsage();

		MemoryInfo GetMemoryInfo();

		DiskInfo GetDiskInfo(string path);
	}
}
