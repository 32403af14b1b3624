/*
 * Imports an IP block or allow list from a text reader into an ImportResult; BlockType marks an
 * entry as blocked or allowed.
 */
using System.IO;

namespace XAPI.Services.ImportExport.BlockListIp
{
	public enum BlockType
	{
		Blocked,
		Allowed
	}

	public interface IBlockListIpImportExport
	{
		ImportResult ImportFile( StreamReader reader );
	}
}
