namespace Graph.Access.Configuration
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::Graph.Access.Configuration.Microsoft365Configuration))]
    internal partial class Microsoft365ConfigurationJsonContext : JsonSerializerContext
    {
    }
}
