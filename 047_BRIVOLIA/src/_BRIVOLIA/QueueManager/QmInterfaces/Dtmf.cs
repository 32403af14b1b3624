/*
 * Carries one DTMF event's key, duration and type; the array lists the sixteen DTMF key symbols.
 */
namespace _BRIVOLIA.QueueManager.QmInterfaces;

public class Dtmf
{
    protected static readonly char[] _dtmf_codes =
    [
        '0','1','2','3','4','5','6','7','8','9','*','#','A','B','C','D'
    ];
    public char code { get; set; }
    public int duration { get; set; }
    public DtmfType type { get; set; }

    public Dtmf()
    {
    }
}
