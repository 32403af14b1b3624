/*
 * Marks the API models that name a peer of the phone system (a DN, a destination, a group
 * membership), so they can be handled alike.
 */
namespace XAPI.Models;

public interface IPeerIdentity
{
}
