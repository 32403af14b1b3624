/*
 * Splits one line of comma-separated values into its fields as a call-flow step: fields are
 * separated by Separator (a comma by default); a field in double quotes may hold the separator, and
 * a doubled quote inside it stands for one quote. The fields go to Result in their order; an empty
 * text gives no fields. An unterminated quoted field is an error.
 */
using System.Text;

namespace CallFlow.CFD;

/// <summary>
/// Does all its work in Start and then moves to the next component; every other event also resolves
/// to MoveToNextComponent.
/// </summary>
public class CsvParserComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    public string Text { get; set; } = string.Empty;

    public char Separator { get; set; } = ',';

    /// <summary>
    /// Replaced by a new list at each start, so a list read from an earlier run stays as it was.
    /// </summary>
    public List<string> Result { get; private set; } = new List<string>();

    /// <summary>
    /// When set, the handler's value replaces Text each time the step starts.
    /// </summary>
    private StringExpressionHandler textHandler;
    public StringExpressionHandler TextHandler { set => textHandler = value; }

    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (textHandler != null)
        {
            Text = textHandler();
        }
        // A null Text parses as empty and gives no fields.
        Result = Parse(Text ?? string.Empty);
        logFormatter.Trace("CSV parsed Text='" + Text + "' - Fields=" + Result.Count);
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// One pass with a quoted flag; inside quotes the separator is plain text. Example:
    /// a,"b,""c""",d gives three fields: a, then b,"c", then d.
    /// </summary>
    private List<string> Parse(string text)
    {
        var fields = new List<string>();
        // Only an empty text gives no fields; "," gives two empty fields and a lone space gives
        // one field holding that space.
        if (text.Length == 0)
        {
            return fields;
        }
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside quotes adds one quote and skips the second; the bounds
                // check keeps a closing quote at the very end from reading past the text.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    field.Append(c);
                }
            }
            else if (c == '"')
            {
                // A quote opens quoting even mid-field and is itself dropped: ab"c,d"e is one
                // field, abc,de.
                quoted = true;
            }
            else if (c == Separator)
            {
                // Spaces around a field are kept, not trimmed.
                fields.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(c);
            }
        }
        if (quoted)
        {
            // Start doesn't catch this, so the exception leaves the step instead of moving on.
            throw new FormatException("Unterminated quoted field in CSV text: '" + text + "'");
        }
        // The last field is always added, so "a," gives a and a trailing empty field.
        fields.Add(field.ToString());
        return fields;
    }

    /// <summary>
    /// Both Start overloads run the same synchronous parse.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));
    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    /// <summary>
    /// Call termination goes through ProcessEventWithResult, unlike the other events, which use the
    /// Ignore helpers.
    /// </summary>
    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
