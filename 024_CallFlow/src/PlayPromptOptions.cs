/*
 * How a prompt is played to the call: whether a digit stops it, whether digits are taken at all
 * while it plays, what happens to the digits already pressed, and the prompt queue's handling of
 * the files. Several names stand for one behaviour (the flows were written with different
 * vocabularies).
 */
namespace CallFlow;

[Flags]
public enum PlayPromptOptions
{
    Normal = 0,
    /// <summary>A digit stops the prompt.</summary>
    InterruptOnDTMF = 1,
    Interruptible = InterruptOnDTMF,
    ExitOnDTMF = InterruptOnDTMF,
    AllowInterrupt = InterruptOnDTMF,
    AllowDtmf = InterruptOnDTMF,
    InterruptPromptOnDigitPressed = InterruptOnDTMF,
    /// <summary>Digits are ignored while the prompt plays.</summary>
    Disable = 2,
    DontInterruptable = Disable,
    DoNotInterrupt = Disable,
    PromptCannotBeInterrupted = Disable,
    HearAll = Disable,
    /// <summary>Digits pressed before the prompt are dropped.</summary>
    FlushDTMF = 4,
    /// <summary>Digits are taken again once the prompt has ended.</summary>
    EnableDTMFOnEnd = 8,
    /// <summary>The input counter starts again with this prompt.</summary>
    ResetCounter = 16,
    /// <summary>The prompt's result is failure when it is cut short.</summary>
    Fail = 32,
    /// <summary>The other party of the call hears the prompt too.</summary>
    AllowOppositeCallParty = 64,
    AllowCaching = 128,
    DeleteWavFiles = 256,
    /// <summary>A tenth of a second of silence before the files.</summary>
    Blank10th = 512,
    CountVoiceInputTimeout = 1024,
}
