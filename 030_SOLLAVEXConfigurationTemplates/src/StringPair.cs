/*
 * A mutable pair of strings; the parameterless constructor sets both to empty instead of null.
 */
namespace SOLLAVEX.Configuration.Templates;

public class StringPair
{
    public string First;
    public string Second;

    public StringPair(string first, string second)
    {
        First = first;
        Second = second;
    }

    public StringPair()
    {
        First = Second = string.Empty;
    }
}
