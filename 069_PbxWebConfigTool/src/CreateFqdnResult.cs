/*
 * Outcome of creating a domain name. Newtonsoft.Json serializes ResultType as the enum member name
 * rather than as a number.
 */
using System.Diagnostics.CodeAnalysis;
using IpUpdater;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PbxWebConfigTool
{
    public sealed class CreateFqdnResult
    {
        public bool ServerProcessSetupOperation { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public FqdnCreationResultType ResultType { get; set; }

        public string? ErrorMessage { get; set; }
    }
}
