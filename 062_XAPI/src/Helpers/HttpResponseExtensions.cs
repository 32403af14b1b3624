/*
 * Keeps a JSON response open while a task runs. Each time the task finishes or timeoutSec seconds
 * pass, a space is written and flushed. Once the task has completed, the body ends with
 * {"captureStopped":true}.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace XAPI.Helpers
{
    public static class HttpResponseExtensions
    {
        public static async Task SendUntilComplete(this HttpResponse response, Task task, int timeoutSec = 10)
        {
            response.ContentType = "application/json; charset=utf-8";
            while (!task.IsCompleted)
            {
                var delayTask = Task.Delay(TimeSpan.FromSeconds(timeoutSec));
                // With the default of 10 and a 25-second task, three spaces are sent, at 10, 20
                // and 25 seconds, and JSON allows that leading whitespace.
                await Task.WhenAny(task, delayTask);
                await response.Body.WriteAsync(space);
                await response.Body.FlushAsync();
            }

            await response.Body.WriteAsync(endMessage);
            await response.Body.FlushAsync();
        }

        private static readonly byte[] space = Encoding.UTF8.GetBytes(" ");
        private static readonly byte[] endMessage = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { captureStopped = true }));
    }
}
