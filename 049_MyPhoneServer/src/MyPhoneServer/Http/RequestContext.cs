/*
 * Carries the caller's IP address and user agent for one request.
 */
namespace MyPhoneServer.Http;

public record RequestContext(
    string Ip,
    string UserAgent
);
