/*
 * Carries the local recordings path, the database source and an optional, lazily opened archive
 * folder.
 */
using Npgsql;
using _BRIVOLIA.Filesystem;

namespace _BRIVOLIA.Recordings;

public record RecordingsConfig(
    string LocalRecordingsStorage, 
    NpgsqlDataSource DataSource, 
    Lazy<IFolder>? ArchiveStorage);
