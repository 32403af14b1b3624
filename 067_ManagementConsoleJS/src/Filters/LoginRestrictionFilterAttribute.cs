/*
 * Caps how many requests may run the decorated action at the same time, using a semaphore sized
 * from the HASH_CALC_MAX_THREADS parameter.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System.Threading;
using System.Threading.Tasks;
using System;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Filters
{
    /// <summary>
    /// For limiting username/password hashing in the login page
    /// depending on the HASH_CALC_MAX_THREADS parameter
    /// </summary>
    public sealed class LoginRestrictionFilterAttribute : ActionFilterAttribute, IDisposable
    {
        public readonly SemaphoreSlim semaphore;
        const int DefaultMaxHashThreads = 10;
        public LoginRestrictionFilterAttribute(IPhoneSystem phoneSystem)
        {
            int maxThreads;
            // A missing or non-numeric parameter falls back to 10 slots.
            if (!int.TryParse(phoneSystem.GetParameterValue("HASH_CALC_MAX_THREADS"), out maxThreads))
                maxThreads = DefaultMaxHashThreads;
            semaphore = new SemaphoreSlim(maxThreads);
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var ct = context.HttpContext.RequestAborted;
            // The wait sits outside the try, so a wait cancelled by a client disconnect throws
            // before a slot is taken and never releases one it does not hold.
            await semaphore.WaitAsync(ct);
            try
            {
                await next();
            }
            finally
            {
                semaphore.Release();
            }
        }

        public void Dispose()
        {
            semaphore.Dispose();
        }

    }
}
