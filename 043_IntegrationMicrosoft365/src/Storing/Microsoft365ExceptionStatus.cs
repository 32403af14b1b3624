/*
 * Holds an error status whose empty or missing message means success, as reported by IsOk.
 */
using System.Text.Json.Serialization;

namespace Integration.Microsoft365.Storing;

public class Microsoft365ExceptionStatus
{
    public Microsoft365ExceptionStatus(string exceptionMsg = "")
    {
        this.ExceptionMsg = exceptionMsg;
    }

    /// <summary>
    /// Derived, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsOk => string.IsNullOrEmpty(this.ExceptionMsg);

    public string ExceptionMsg { get; set; }
}
