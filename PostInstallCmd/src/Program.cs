/*
 * The installer's console start: the container of 069's Program (logging, the HTTP client, the
 * installer's services, the template, post-install and platform modules) with the service manager,
 * then one run of the wizard and the install over the command line (e.g. -answers <file>).
 */
using System.Reflection;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.ServiceManager.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using PostInstall;
using PostInstall.Autofac;
using PostInstall.Services;
using SOLLAVEX.Configuration.Templates.Autofac;

namespace PostInstallCmd;

public static class Program
{
    public static IContainer BuildContainer()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient3CX();
        services.AddInstallerServices();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule<TemplateModule>();
        builder.RegisterModule(new PostInstallModule { LogFileName = "PostInstall.log" });
        builder.RegisterModule<PlatformSupportModule>();
        builder.RegisterModule<ServiceManagerModule>();
        return builder.Build();
    }

    public static void Main(string[] args)
    {
        using var container = BuildContainer();
        container.Resolve<Setup>().RequestSetupParametersAndExecute(typeof(Program).GetTypeInfo().Assembly.Location, args);
    }
}
