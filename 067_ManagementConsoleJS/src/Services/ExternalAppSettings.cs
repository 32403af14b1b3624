/*
 * Holds an external app's ID, its secret and a concurrent int-to-string map named DNs.
 */
using System.Collections.Concurrent;

namespace ManagementConsoleJS.Services;

public record ExternalAppSettings(string AppID, string Secret, ConcurrentDictionary<int, string> DNs);
