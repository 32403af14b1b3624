/*
 * Registers the speech service once for the host (025), which hands in the data provider, the
 * licence service, the HTTP client factories and the remote storage factory.
 */
using Autofac;

namespace _BRIVOLIA.Speech.Autofac;

public class SpeechModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<RenleLia.TranscriptionService>().As<RenleLia.ITranscriptionService>().SingleInstance();
    }
}
