/*
 * Wraps a background task as an MVC result that streams the response until the task finishes.
 * Cancellation of the task ends the request quietly.
 */
using Microsoft.AspNetCore.Mvc;

namespace XAPI.Helpers;

public class SendUntilCompleteResult : ActionResult
{
    private Task _processTask;

    public SendUntilCompleteResult(Task processTask)
    {
        _processTask = processTask;
    }

    public async override Task ExecuteResultAsync(ActionContext context)
    {
        await base.ExecuteResultAsync(context);

        try
        {
            try
            {
                await context.HttpContext.Response.SendUntilComplete(_processTask, 1);
            }
            finally
            {
                // Awaited in finally, so the task's own exceptions still surface even when sending
                // fails; only TaskCanceledException is swallowed below.
                await _processTask;
            }
        }
        catch (TaskCanceledException)
        {
        }
    }
}
