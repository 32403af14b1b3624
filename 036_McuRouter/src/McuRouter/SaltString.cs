/*
 * Wraps a salt; string concatenation inserts it through ToString.
 */
namespace McuRouter;

public class SaltString(string s)
{
    private readonly string _salt = s;
    public override string ToString()
    {
        return _salt;
    }
}
