/*
 * Holds what a recorded wizard run saves: request codes in the order they were checked, codes of
 * failed requests, and the settings serialized at the start and at the end.
 */
namespace PostInstall.Development.InstallationSettings
{
    using System.Collections.Generic;

    internal sealed class Progress
    {
        public List<string> ExecutionOrder { get; set; } = new List<string>();

        public List<string> FailedRequestCodes { get; set; } = new List<string>();

        public string SerializedSettingsOnStart { get; set; } = string.Empty;

        public string SerializedSettingsOnEnd { get; set; } = string.Empty;
    }
}
