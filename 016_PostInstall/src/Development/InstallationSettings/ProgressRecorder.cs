/*
 * Extends the menu tree so that a wizard run can be captured in a file. It snapshots the settings
 * as JSON when the run starts. It appends each request code when its check starts, and adds the
 * code to a separate list when the request fails. On Ctrl+C it writes all of this, together with
 * the current settings, to the given path. The Ctrl+C handler is attached in the constructor and
 * detached only by Dispose.
 */
namespace PostInstall.Development.InstallationSettings
{
    using System;
    using System.IO;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using PostInstall.SetupMenuTree;

    public sealed class ProgressRecorder : MenuTree, IDisposable
    {
        private readonly string pathToFile;

        private readonly Progress progress = new Progress();

        private SetupSettings settings;

        private readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
        };

        public ProgressRecorder(
            string pathToFile, 
            ILogger<MenuTree> logger, 
            IConsoleWrapper console,
            IAllowedRepeatRequest allowedRepeat) 
            : base(
                logger,
                console,
                allowedRepeat)
        {
            this.pathToFile = pathToFile;
            Console.CancelKeyPress += this.OnCancelKeyPressed;
        }

        public void Dispose() => Console.CancelKeyPress -= this.OnCancelKeyPressed;

        public override void GetInstallationSettings(MenuNode rootMenuNode, SetupSettings setupSettings)
        {
            Console.WriteLine("Press Ctrl+C to save the progress ({0}) and exit", this.pathToFile);

            this.settings = setupSettings;
            this.progress.SerializedSettingsOnStart = JsonConvert.SerializeObject(this.settings);

            base.GetInstallationSettings(rootMenuNode, this.settings);

            // Set after the base menu run returns, so every run through this recorder ends marked
            // as cancelled.
            this.settings.SetupCancelled = true;
        }

        protected override void OnRequestCheckStarting(RequestBase request)
        {
            this.progress.ExecutionOrder.Add(request.RequestCode);

            base.OnRequestCheckStarting(request);
        }

        protected override InstallationSettingsProgressStatus OnRequestFailed(RequestBase request)
        {
            this.progress.FailedRequestCodes.Add(request.RequestCode);

            return base.OnRequestFailed(request);
        }

        private void OnCancelKeyPressed(object? sender, ConsoleCancelEventArgs e)
        {
            this.Save();

            // Exits only with a debugger attached; otherwise the cancel event is left unchanged,
            // so the default Ctrl+C handling applies.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // the current configuration was fully serialized, so we can exit
                Environment.Exit(1); 
            }
        }

        private void Save()
        {
            // Serialized at save time rather than when the run ends, so the file reflects the
            // answers given up to the key press.
            this.progress.SerializedSettingsOnEnd = JsonConvert.SerializeObject(this.settings);

            var serializedProgress = JsonConvert.SerializeObject(this.progress, this.serializerSettings);
            File.WriteAllText(this.pathToFile, serializedProgress);

            // self-test: does it work?
            var deserialized = JsonConvert.DeserializeObject<Progress>(File.ReadAllText(this.pathToFile))!;
            var serializedAgain = JsonConvert.SerializeObject(deserialized, this.serializerSettings);
            // Reading the file back and serializing it again must give the same text; any
            // difference throws, which shows that some value does not survive the JSON round trip.
            if (serializedProgress != serializedAgain)
            {
                throw new InvalidOperationException("check serialization");
            }
        }
    }
}
