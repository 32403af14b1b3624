namespace ProductUpdater.Services
{
    using global::System.Text.Json.Serialization;

    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<CategoryUpdate>))]
    internal partial class MyJsonContext : JsonSerializerContext
    {
    }
}
