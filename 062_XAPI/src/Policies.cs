/*
 * Names of the host's access policies, as some controllers write them: the administrator policy
 * the others name as "X.Admin".
 */
namespace XAPI;

public static class Policies
{
    public const string ADMIN = "X.Admin";
}

public static class TAuth
{
    public static class P
    {
        public static class X
        {
            public const string Admin = "X.Admin";
        }
    }
}
