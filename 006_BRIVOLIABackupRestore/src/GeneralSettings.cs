/*
 * Paths for backup output and recordings, kept as optional strings.
 */
namespace _BRIVOLIA.BackupRestore;

public class GeneralSettings
{
    public string? BackupPath { get; set; }
    public string? RecordingPath { get; set; }
}
