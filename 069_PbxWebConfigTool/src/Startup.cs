/*
 * The web wizard's host: the controller's session state (kept in memory), MVC controllers with
 * Newtonsoft JSON (the settings carry Newtonsoft converters), the exception middleware, Swagger
 * with the content-type filter, the static (and pre-compressed) front-end files, and the
 * container: the installer's modules as Program registers them, the service manager, the
 * installer's services, and the web tool's own console and repeat rules in place of the
 * console's.
 */
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.ServiceManager.Autofac;
using Autofac;
using CompressedStaticFiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using PostInstall;
using PostInstall.Autofac;
using PostInstall.Services;
using SOLLAVEX.Configuration.Templates.Autofac;

namespace PbxWebConfigTool
{
    public sealed class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddDistributedMemoryCache();
            services.AddSession(options => options.IdleTimeout = TimeSpan.FromHours(8));
            services.AddControllers().AddNewtonsoftJson();
            services.AddSwaggerGen(options => options.OperationFilter<AssignContentTypeFilter>());
            services.AddHttpClient3CX();
            services.AddInstallerServices();
        }

        public void ConfigureContainer(ContainerBuilder builder)
        {
            builder.RegisterModule<TemplateModule>();
            builder.RegisterModule(new PostInstallModule { LogFileName = "PbxWebConfigTool.log" });
            builder.RegisterModule<PlatformSupportModule>();
            builder.RegisterModule<ServiceManagerModule>();
            builder.RegisterType<FakeConsole>().As<IConsoleWrapper>();
            builder.RegisterType<NoRepeatAllowed>().As<IAllowedRepeatRequest>();
            builder.RegisterType<SettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<PbxSetupService>().AsSelf().SingleInstance();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseMiddleware<ExceptionMiddleware>();
            app.UseSwagger();
            app.UseDefaultFiles();
            app.UseCompressedStaticFiles();
            app.UseRouting();
            app.UseSession();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
