// Stand-in for the configuration object model: error raised by the configuration store.
namespace SOLLAVEX.Configuration.Exceptions;

public class PhoneSystemException : Exception
{
    public PhoneSystemException(string message) : base(message) { }

    public PhoneSystemException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>A record could not be written (it no longer exists).</summary>
public class ObjectSavingException : PhoneSystemException
{
    public ObjectSavingException(string message) : base(message) { }
}
