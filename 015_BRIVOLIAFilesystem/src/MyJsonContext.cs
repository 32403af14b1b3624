using System.Text.Json.Serialization;

namespace _BRIVOLIA.Filesystem;

/// <summary>
/// Source-generated JSON serializer that is used for configuration serialization/deserialization.
/// </summary>
[JsonSerializable(typeof(LocationSettings))]
[JsonSerializable(typeof(LocationSettings.InheritedRecordingArchiveLocation))]
partial class MyJsonContext : JsonSerializerContext;
