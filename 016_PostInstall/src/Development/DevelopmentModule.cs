/*
 * Autofac module that swaps in development doubles. A certificate generator that does no real work
 * is always registered. When a progress file path is set, the menu tree is served by a recorder
 * that writes to that path, and passwords come from a fixed stub generator.
 */
namespace PostInstall.Development;

using global::Autofac;
using PostInstall.Development.InstallationSettings;
using PostInstall.Development.Services;
using PostInstall.Services.PasswordGeneration;
using Microsoft.Extensions.DependencyInjection;
using global::Autofac.Extensions.DependencyInjection;

public sealed class DevelopmentModule : Module
{
    public string PathForRecordProgress { get; set; }

    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<FakeCertificateGenerator>()
           .As<ICertificateGenerator>();
        
        
        if (!string.IsNullOrWhiteSpace(PathForRecordProgress))
        {
            builder
                .RegisterType<ProgressRecorder>()
                .As<MenuTree>()
                .WithParameter(new TypedParameter(typeof(string), PathForRecordProgress))
                ;

            // The stub goes into a Microsoft service collection, and Populate copies that
            // registration into the Autofac builder.
            var services = new ServiceCollection();
            services.AddSingleton<IPasswordGenerationService, StubPasswordGenerator>();

            builder.Populate(services);
        }
    }
}
