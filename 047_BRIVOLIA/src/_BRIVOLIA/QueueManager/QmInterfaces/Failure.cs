/*
 * Pairs a numeric failure code with its text.
 */
namespace _BRIVOLIA.QueueManager.QmInterfaces;

public class Failure
{
    public int code;
    public string text;
    public Failure(int c, string t) 
    { 
        code = c;
        text = t;
    }
}
