/*
 * Declares the callbacks for a line's registration state, its destruction and incoming calls,
 * which arrive as WebRTCEndPoint objects.
 */
namespace TalleTra
{
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
    public interface IWebRTCLineHandler
    {
        void Registered(string registeredContact);
        void Unregistered(int code);

        void Destroyed();

        void IncomingCall(WebRTCEndPoint call, string destination, string othrepartySIPIDNumber, string otherPartyDisplayName);
        /// <summary>
        /// Returns nothing; the result comes back through the Action's bool and string.
        /// </summary>
        void InitLocalityForDestination(Action<bool, string> action, string desctination);
    }
}
