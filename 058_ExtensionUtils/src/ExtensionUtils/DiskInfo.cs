/*
 * Holds total and free disk space, filled by ISystemInformation.GetCurrentDiskUsage.
 */
using System;
using Microsoft.Win32.SafeHandles;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
	public struct DiskInfo
	{
		public UInt64 TotalDiskSpace;
		public UInt64 FreeDiskSpace;
	}
}
