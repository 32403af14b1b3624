/*
 * Action filter (used through TypeFilter) that runs the action only while ConcurrencyRateService
 * has a free slot; otherwise the request is answered 429 Too Many Requests at once.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace XAPI.Filters;

public sealed class ConcurrencyRateLimiting(ConcurrencyRateService rateService) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if (!rateService.TryEnter())
        {
            context.Result = new StatusCodeResult(StatusCodes.Status429TooManyRequests);
            return;
        }
        try
        {
            await next();
        }
        finally
        {
            rateService.Exit();
        }
    }
}
