/*
 * The long-running recording actions RecordingsController starts: delete local or archived files,
 * archive some or all recordings. The host implements it (067 RecordingsOperationsService).
 */
namespace XAPI.Services;

public interface IRecordingOperationsService
{
    bool DeleteLocal();

    bool DeleteArchived();

    bool ArchiveAll();

    void Archive(int[] recordingIds, CancellationToken cancellationToken);
}
