using XAPI.Services;

namespace Backend.Tests.Part062;

/// <summary>
/// The recording operations that 067 implements (RecordingsOperationsService: purge, archive, bulk
/// archive), registered in the test host until 067 joins the build so that RecordingsController is
/// made as 067 makes it; the listing and downloads do not use them, the operations are refused.
/// </summary>
internal sealed class RecordingOperationsPending : IRecordingOperationsService
{
    public bool DeleteLocal() => throw new NotSupportedException("The recording operations come with 067.");

    public bool DeleteArchived() => throw new NotSupportedException("The recording operations come with 067.");

    public bool ArchiveAll() => throw new NotSupportedException("The recording operations come with 067.");

    public void Archive(int[] recordingIds, CancellationToken cancellationToken) => throw new NotSupportedException("The recording operations come with 067.");
}
