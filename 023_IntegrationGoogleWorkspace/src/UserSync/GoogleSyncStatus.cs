/*
 * A sync result that counts as OK when it has no exception message; only the message is
 * serialized.
 */
namespace Integration.Google.Workspace.UserSync
{
    using System.Text.Json.Serialization;

    public sealed class GoogleSyncStatus
    {
        public GoogleSyncStatus(string exceptionMsg = "") => ExceptionMsg = exceptionMsg;

        [JsonIgnore] 
        public bool IsOk => string.IsNullOrEmpty(ExceptionMsg);

        public string ExceptionMsg { get; set; }
    }
}
