/*
 * Action filters (used through TypeFilter) that run a create action under one of CreateLockService's
 * locks, so that two requests can't allocate the same number or priority.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace XAPI.Filters;

public abstract class CreateLock(SemaphoreSlim semaphore) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        await semaphore.WaitAsync(context.HttpContext.RequestAborted);
        try
        {
            await next();
        }
        finally
        {
            semaphore.Release();
        }
    }
}

public sealed class DNCreateLock(CreateLockService locks) : CreateLock(locks.DNCreate);

public sealed class OutboundRuleCreateLock(CreateLockService locks) : CreateLock(locks.OutboundRuleCreate);
