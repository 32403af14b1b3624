/*
 * Kinds of events exchanged with an external call flow application, including DTMF input and
 * prompt playback completion.
 */
namespace ManagementConsoleJS.Services
{
    public enum ExtenalCallFlowEventTypes { Upsert, Remove, DTMFstring, PromptPlaybackFinished, Response }
}
