using _BRIVOLIA.Filesystem.Autofac;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Graph;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part015;

/// <summary>
/// The container as the programs build it for this part: the phone system, logging, the HTTP
/// client factories and the Graph client other modules register, and the FilesystemModule.
/// </summary>
internal static class FilesystemContainer
{
    public static IContainer Build()
    {
        var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        var builder = new ContainerBuilder();
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        builder.RegisterInstance<IPhoneSystem>(PhoneSystem.Root);
        builder.RegisterInstance(services.GetRequiredService<System.Net.Http.IHttpClientFactory>());
        builder.RegisterInstance<Google.Apis.Http.IHttpClientFactory>(new Google.Apis.Http.HttpClientFactory());
        builder.RegisterInstance(new GraphServiceClient(new HttpClient()));
        builder.RegisterModule<FilesystemModule>();
        return builder.Build();
    }
}
