/*
 * Immutable record pairing a username with an identifier, compared by value.
 */
namespace XAPI.Services
{
    internal record HelpRequest(string Username, string Id);
}
