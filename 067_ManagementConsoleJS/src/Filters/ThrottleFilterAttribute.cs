/*
 * Rate-limits an action per client address. Before the action runs, the throttler built for the
 * configured policy type reports whether the caller's address has reached its limit. If it has,
 * the request gets 429 and a warning event carrying the address is logged. After an action
 * finishes without an exception, the address's count goes up. The policy type is resolved from the
 * Autofac scope when the filter is built, and an unresolvable type throws there.
 */
using Autofac;
using ManagementConsoleJS.Helpers.Throttler;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Authorization.Extensions;

namespace ManagementConsoleJS.Filters
{
    public class ThrottleFilterAttribute : ActionFilterAttribute
    {
        private const int TooManyFailedLoginAttemptsEventId = 30038;

        private readonly IPhoneSystem phoneSystem;
        private readonly ThrottlerFactory<IThrottlerPolicy> _throttlerFactory;
        private readonly IThrottlerPolicy _throttlerPolicy;

        public ThrottleFilterAttribute(IPhoneSystem phoneSystem, ILifetimeScope lifetimeScope, ThrottlerFactory<IThrottlerPolicy> throttlerFactory, Type policy)
        {
            this.phoneSystem = phoneSystem;
            _throttlerFactory = throttlerFactory;
            var throttlerPolicy = lifetimeScope.Resolve(policy) as IThrottlerPolicy;
            if (throttlerPolicy == null)
                throw new Exception($"IThrottlerPolicy is not resolved for {policy}");
            _throttlerPolicy = throttlerPolicy;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var traceService = _throttlerFactory.Invoke(_throttlerPolicy);
            if (traceService.RequestShouldBeThrottled(context.HttpContext.GetRemoteIp()))
            {
                // Setting Result short-circuits the pipeline, so the action and OnActionExecuted
                // are skipped and a blocked request adds nothing to the count.
                context.Result = new StatusCodeResult(429);
                phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "Web Manager", TooManyFailedLoginAttemptsEventId, new[] { context.HttpContext.GetRemoteIp() }, false);
                return;
            }
            base.OnActionExecuting(context);
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            var traceService = _throttlerFactory.Invoke(_throttlerPolicy);
            // Only actions that end without an exception count toward the limit.
            if (context.Exception == null)
                traceService.IncrementRequestCount(context.HttpContext.GetRemoteIp());
            base.OnActionExecuted(context);
        }
    }
}
