/*
 * Holds the client protocol version as a const string, which referencing code compiles into
 * itself.
 */
namespace MyPhone
{
    public static class ProtocolVersion
    {
        public const string Version = "3.1";
    }
}
