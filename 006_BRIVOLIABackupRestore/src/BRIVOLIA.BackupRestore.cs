/*
 * Holds two flags: whether to clean and whether to restore.
 */
namespace _BRIVOLIA.BackupRestore
{
	public struct RestoreAction
	{
		public bool Clean { get; set; }

		public bool Restore { get; set; }
	}
}
