/*
 * Stand-in for the Exchange web services client: the errors a call raises. A SOAP fault or an error
 * response message is a ServiceResponseException (with the server's response code); a request that
 * gets no SOAP answer (no listener, HTTP error) is a ServiceRequestException; reading a property the
 * server did not return is a ServiceObjectPropertyException.
 */
namespace Microsoft.Exchange.WebServices.Data;

public class ServiceResponseException : Exception
{
    public ServiceResponseException(string message, string errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}

public class ServiceRequestException : Exception
{
    public ServiceRequestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public class ServiceObjectPropertyException : Exception
{
    public ServiceObjectPropertyException(string propertyName)
        : base($"The property {propertyName} was not returned by the server.")
    {
    }
}
