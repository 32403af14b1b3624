/*
 * Windows IP Helper imports that fill a caller's byte buffer with the UDP or TCP endpoint table,
 * plus the row layout for reading owner-PID UDP entries.
 */
using System.Runtime.InteropServices;

namespace Sollavex.Win32
{
	[StructLayout ( LayoutKind.Sequential )]
	public struct MIB_UDPROW_OWNER_PID
	{
		public uint dwLocalAddr;
		public uint dwLocalPort;
		public uint dwPID;
	}

	public static class Api
	{
		[DllImport("IPHlpApi.dll")]
		public static extern uint GetExtendedUdpTable ( byte [] table, ref uint pdwSize, uint bOrder, uint ulAf, uint table_class, uint reserved );
		[DllImport("IPHlpApi.dll")]
		public static extern uint GetExtendedTcpTable ( byte [] table, ref uint pdwSize, uint bOrder, uint ulAf, uint table_class, uint reserved );
	}
}
