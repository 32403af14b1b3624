/*
 * Lets an action stream a file by writing straight to the response body. The result resolves
 * FileCallbackResultExecutor from the request services; the executor sets the file headers and
 * then returns the callback's task, given the body stream.
 */
using Microsoft.AspNetCore.Mvc.Infrastructure;
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace XAPI.Extensions
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using System.IO;

    public class FileCallbackResult : FileResult
    {
        private Func<Stream, ActionContext, Task>? _callback;

        public FileCallbackResult(Func<Stream, ActionContext, Task> callback, Microsoft.Net.Http.Headers.MediaTypeHeaderValue contentType, string? fileDownloadName)
            : base(contentType.ToString())
        {
            Callback = callback;
            FileDownloadName = fileDownloadName ?? string.Empty;
        }

        public Func<Stream, ActionContext, Task> Callback
        {
            get => _callback ?? throw new NullReferenceException();
            set => _callback = value ?? throw new ArgumentNullException(nameof(value));
        }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            // The executor must be registered in dependency injection, because GetRequiredService
            // throws when it is missing.
            return context.HttpContext.RequestServices.GetRequiredService<FileCallbackResultExecutor>()
                .ExecuteAsync(context, this);
        }
    }

    internal sealed class FileCallbackResultExecutor : FileResultExecutorBase
    {
        public FileCallbackResultExecutor(ILoggerFactory loggerFactory)
            : base(CreateLogger<FileCallbackResultExecutor>(loggerFactory))
        {
        }

        public Task ExecuteAsync(ActionContext context, FileCallbackResult result)
        {
            // No file length is passed, so the headers are set without a known length. Reading a
            // Callback that was never set throws here.
            SetHeadersAndLog(context, result, null, result.EnableRangeProcessing);
            return result.Callback(context.HttpContext.Response.Body, context);
        }
    }
}
