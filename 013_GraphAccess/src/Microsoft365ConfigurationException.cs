/*
 * The Microsoft 365 integration is not set up so that the requested work can be done (a permission
 * the application needs is missing, for instance); the message says what to change.
 */
namespace Graph.Access;

public class Microsoft365ConfigurationException(string message) : Exception(message);
