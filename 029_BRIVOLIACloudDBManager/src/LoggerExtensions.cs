/*
 * Logs an object as indented JSON inside a format message at Information level, and skips the work
 * when that level is disabled. Reference loops are ignored, and a serialization failure becomes
 * the logged text instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;

namespace _BRIVOLIACloudDBManager
{
    public static class LoggerExtensions
    {
        public static void Debug(this ILogger logger, string message, object obj)
        {
            if (!logger.IsEnabled(LogLevel.Information))
                return;
            string json;
            try
            {
                json = obj == null ? "[null]" :
                        Environment.NewLine +
                       JsonConvert.SerializeObject(
                                obj,
                                Formatting.Indented,
                                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            }
            catch (JsonException e)
            {
                json = "JsonException: " + e.Message;
            }
            catch (System.Runtime.Serialization.SerializationException e)
            {
                json = "SerializationException: " + e.Message;
            }

            // The message needs a {0} placeholder for the JSON; e.g. "State: {0}" logs "State: "
            // followed by a newline and the indented object.
            logger.LogInformation("{Message}", string.Format(message, json));
        }
    }
}
