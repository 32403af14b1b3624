/*
 * Exception that carries a parsed Retry-After value, either a delay or a date.
 */
using System.Net.Http.Headers;

namespace Integration.Crm.Engine;
internal class TooManyRequestsException(RetryConditionHeaderValue retryAfterHeader) : Exception
{
    public RetryConditionHeaderValue RetryAfterHeader { get; } = retryAfterHeader;
}
