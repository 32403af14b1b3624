using System;

namespace ManagementConsoleJS.MyPhone;

/// <summary>
/// When throttling happens.
/// </summary>
public class ThrottlingException : Exception
{
    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="message">Exception message.</param>
    public ThrottlingException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// ctor.
    /// </summary>
    /// <param name="message">Exception message.</param>
    /// <param name="innerException">Inner exception.</param>
    public ThrottlingException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// ctor.
    /// </summary>
    public ThrottlingException()
    {
    }
}
