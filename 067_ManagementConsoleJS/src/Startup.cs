/*
 * Configures the host in three phases the runtime calls in a fixed order: ConfigureServices fills
 * the service collection, ConfigureContainer then adds Autofac modules on top of it, and Configure
 * builds the request pipeline from the finished container. The constructor keeps the content root
 * and the development flag, which Configure needs later. Background work runs through Quartz: one
 * firmware cleanup job and four instances of the same DirectorySizeJob class, which differ only in
 * their identity and the "Config" entry in their job data. The pipeline order carries meaning:
 * forwarded headers come before logging, CORS differs for XAPI and other requests, authentication
 * comes before authorization, and endpoints come last.
 */
using Autofac;
using Autofac.Core.Lifetime;
using ExtensionUtils;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using ManagementConsoleJS.Extensions;
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Middleware;
using ManagementConsoleJS.Services;
using ManagementConsoleJS.Swagger;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using XAPI;
using XAPI.Autofac;
using System.IO;
using Graph.Access;
using _BRIVOLIA.Authorization.Autofac;
using _BRIVOLIA.UserData.Autofac;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.Authorization.JwtKeyStorage;
using NetDevPack.Security.Jwt.Core;
using Microsoft.Identity.Web.TokenCacheProviders.Distributed;
using SOLLAVEX.Configuration;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Swashbuckle.AspNetCore.Swagger;
using ManagementConsoleJS.Helpers;
using Quartz.Impl;
using Quartz;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.UserData;
using _BRIVOLIA.Reports.Autofac;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using _BRIVOLIA.ServiceManager.Autofac;
using ProductUpdater.Autofac;
using ProductUpdater.Schedule;
using System.Text.Json;
using System.Text.Json.Serialization;
using _BRIVOLIA.SBC.Autofac;
using OpenTelemetry.Metrics;
using OpenTelemetry.Exporter;
using System.Diagnostics.Metrics;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.OData;
using _BRIVOLIA.Integration.Presence.Autofac;
using Integration.Crm.Autofac;
using Integration.Google.Autofac;
using Integration.Crm.Engine;
using ConfigurationManagementModel;
using MyPhoneServer;

namespace ManagementConsoleJS
{
    /// <summary>
    /// Keeps only the two hosting values that Configure needs; all other state goes into the
    /// service collection and the container.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Root that the MyPhone static file folder is built under in Configure.
        /// </summary>
        private readonly string contentRoot;
        private readonly bool _isDevelopment;
        public Startup(IWebHostEnvironment appEnv)
        {
            contentRoot = appEnv.ContentRootPath;
            _isDevelopment = appEnv.IsDevelopment();
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddAuthorization();
            // Registered after AddAuthorization, so resolving a single
            // IAuthorizationPolicyProvider returns CustomPolicyProvider instead of the default
            // one.
            services.AddSingleton<IAuthorizationPolicyProvider, CustomPolicyProvider>();
            services.AddGoogleAPISupport();
            services.AddHostedService<MyPhoneHostedService>();

            services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options => {
                // 100 * 1024 * 1024 * 3 = 314,572,800 bytes (300 MiB), which stays below
                // int.MaxValue. Setting MinResponseDataRate to null turns off Kestrel's minimum
                // response rate check, so slow clients are not cut off partway through long
                // downloads.
                options.Limits.MaxRequestBodySize = 100 * 1024 * 1024 * 3;
                options.Limits.MinResponseDataRate = null;
            });
            services.Configure<Microsoft.AspNetCore.Mvc.MvcOptions>(options => {
                // Added as a global filter, so it runs for every MVC action.
                options.Filters.Add(new ModelStateValidationFilterAttribute());
            });
            services.Configure<Microsoft.AspNetCore.Builder.CookiePolicyOptions>(options =>
            {
                // Cookies get the Secure flag only when the request itself came over HTTPS.
                options.Secure = Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest;
            });
            services.Configure<ForwardedHeadersOptions>(options =>
            {
                // These headers are applied by UseForwardedHeaders early in Configure, so later
                // middleware sees the client address, scheme and host from the proxy.
                options.ForwardedHeaders =
                    Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor |
                    Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto |
                    Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedHost;
            });

            // Add CORS policy
            services.AddCors(options =>
            {
                options.AddPolicy("ProvisionPolicy", policyBuilder => policyBuilder.AllowAnyHeader().AllowAnyMethod().AllowCredentials());

                options.AddPolicy("MyPhoneCors", policyBuilder => policyBuilder.AllowAnyHeader().AllowAnyMethod().SetIsOriginAllowedToAllowWildcardSubdomains());

                // This is the policy Configure applies to XAPI requests; credentials are allowed
                // only for this one origin.
                options.AddPolicy("Electron", policyBuilder =>
                    policyBuilder.AllowAnyHeader().AllowAnyMethod().AllowCredentials().WithOrigins("voipc://electron")
                );
            });

            // Add CSI distributed token caching
            services.AddDistributedPostgreSqlCache(
                (serviceProvider, setup) =>
                {
                    // Resolved when the cache options are built; GetRequiredService throws if no
                    // NpgsqlDataSource is registered.
                    var dataSource = serviceProvider.GetRequiredService<NpgsqlDataSource>();
                    setup.DataSource = dataSource;

                    setup.SchemaName = "private";
                    // With CreateInfrastructure off, the private.msal_token_cache table has to
                    // exist already; the cache does not create it.
                    setup.CreateInfrastructure = false;
                    setup.TableName = "msal_token_cache";
                    // An entry expires after 90 days without being read, and each read restarts
                    // that window.
                    setup.DefaultSlidingExpiration = TimeSpan.FromDays(90);
                });

            // Contexts are reset and reused from a pool that keeps up to 1024 instances.
            services.AddDbContextPool<JwtSigningKeysContext>((provider, optionsBuilder) => optionsBuilder.UseNpgsql(), poolSize: 1024);
            // Add MSAL token caching for downstream call to Graph
            services
                .AddDistributedTokenCaches();
            // Token cache entries are encrypted before they are written to the PostgreSQL cache;
            // this uses the data protection set up further down.
            services.Configure<MsalDistributedTokenCacheAdapterOptions>(options => options.Encrypt = true);

            services.AddControllers(setup =>
            {
                //Add custom model to authorize based on path
                setup.Conventions.Add(new AuthorizeFiltersControllerConvention());
                // Conventions run while the application model is built, once per controller, not
                // per request.
                setup.Conventions.Add(new ApiExplorerGroupByTypeConvention());
            })
            .AddXAPI()
            .AddJsonOptions(opts =>
            {
                //This is to change casing of response bodies. Not for ODATA
                opts.JsonSerializerOptions.PropertyNamingPolicy = null;
                // A null naming policy keeps property names exactly as declared instead of
                // camelCase. MyJsonContext is appended to the resolver chain, so it is consulted
                // after the resolvers already in it.
                opts.JsonSerializerOptions.TypeInfoResolverChain.Add(MyJsonContext.Default);
            });

            services.Configure<JwtOptions>(opt =>
            {
                // JWTs are signed with ES256, which is ECDSA on the P-256 curve with SHA-256.
                opt.Jws = NetDevPack.Security.Jwt.Core.Jwa.Algorithm.Create("ES256");
            });


            services.AddOutputCache(opt =>
            {
                // Named policies apply only to endpoints that name them, and they take effect
                // through UseOutputCache in the pipeline. "Day1" caches for one day;
                // "FeatureCheck" combines AuthCachePolicy with a one-hour expiry.
                opt.AddPolicy("Day1", builder => builder.Expire(TimeSpan.FromDays(1)));
                opt.AddPolicy("FeatureCheck", builder => builder.AddPolicy<AuthCachePolicy>().Expire(TimeSpan.FromHours(1)));
            });

            services.AddMemoryCache();
            // TryAdd leaves an accessor that is already registered in place instead of adding a
            // second one.
            services.TryAddSingleton<Microsoft.AspNetCore.Http.IHttpContextAccessor, Microsoft.AspNetCore.Http.HttpContextAccessor>();
            services.AddSingleton<JwtBearerPostConfigureOptions>();
            services.AddSingleton<OpenIdConnectPostConfigureOptions>();
            services.AddSingleton<OAuthPostConfigureOptions<Microsoft.AspNetCore.Authentication.Google.GoogleOptions, Microsoft.AspNetCore.Authentication.Google.GoogleHandler>>();

            // "Bearer" is the default scheme, so requests are authenticated with the JWT bearer
            // handler. The two cookie schemes are used only where they are named explicitly.
            services.AddAuthentication("Bearer")
                .AddCookie("OpenId")
                .AddCookie("OpenId-Google")
                .AddJwtBearer();

            services.AddReports();
            services.AddUserData();
            services.AddSwagger();

            services.AddQuartz(quartz =>
            {
                // DateTimeOffset.Now is read once at startup, so the first run comes five minutes
                // after this code runs and then every 24 hours. With fire-now misfire handling, a
                // run that was missed while the scheduler was down starts as soon as possible.
                quartz.ScheduleJob<FirmwareCleanup>(trigger => trigger
                    .StartAt(DateTimeOffset.Now.AddMinutes(5))
                    .WithSimpleSchedule(sched => sched.WithIntervalInHours(24).RepeatForever().WithMisfireHandlingInstructionFireNow()));

                // None of the size jobs has a start time, so each trigger fires right after the
                // scheduler starts. The job reads its paths and metric key from the "Config"
                // entry. The paths come from a delegate that takes the phone system, so they are
                // worked out each time the delegate is invoked, not here.
                quartz.ScheduleJob<DirectorySizeJob>(trigger => trigger
                    .WithSimpleSchedule(sched => sched.WithIntervalInMinutes(30).RepeatForever().WithMisfireHandlingInstructionFireNow()),
                    job => job.WithIdentity("CHATS_USED_SPACE")
                    .UsingJobData(
                        new JobDataMap{
                            {
                                "Config",
                                new DirectorySizeConfig(
                                    phoneSystem => [Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat")],
                                    "CHATS_USED_SPACE"
                                )
                            }
                        }));

                // Measures the recording folder that the phone system reports, every 30 minutes.
                quartz.ScheduleJob<DirectorySizeJob>(trigger => trigger
                    .WithSimpleSchedule(sched => sched.WithIntervalInMinutes(30).RepeatForever().WithMisfireHandlingInstructionFireNow()),
                    job => job.WithIdentity("RECORDINGS_USED_SPACE")
                    .UsingJobData(
                        new JobDataMap{
                            {
                                "Config",
                                new DirectorySizeConfig(
                                    phoneSystem => [phoneSystem.GetRecordingPath()],
                                    "RECORDINGS_USED_SPACE"
                                )
                            }
                        }));


                // Measures the voicemail folder that the phone system reports, every 30 minutes.
                quartz.ScheduleJob<DirectorySizeJob>(trigger => trigger
                    .WithSimpleSchedule(sched => sched.WithIntervalInMinutes(30).RepeatForever().WithMisfireHandlingInstructionFireNow()),
                    job => job.WithIdentity("VMAIL_USED_SPACE")
                    .UsingJobData(
                        new JobDataMap{
                            {
                                "Config",
                                new DirectorySizeConfig(
                                    phoneSystem => [phoneSystem.GetVoicemailPath()],
                                    "VMAIL_USED_SPACE"
                                )
                            }
                        }));


                // Runs every 10 minutes, more often than the others, and sums two folders: the
                // instance Logs folder and the application-wide Logs folder.
                quartz.ScheduleJob<DirectorySizeJob>(trigger => trigger
                    .WithSimpleSchedule(sched => sched.WithIntervalInMinutes(10).RepeatForever().WithMisfireHandlingInstructionFireNow()),
                    job => job.WithIdentity("LOGS_USED_SPACE")
                    .UsingJobData(
                        new JobDataMap{
                            {
                                "Config",
                                new DirectorySizeConfig(
                                    phoneSystem => [Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs"), Path.Combine(PathUtils.GetAppDataPath(), "Data", "Logs")],
                                    "LOGS_USED_SPACE"
                                )
                            }
                        }));

            }); //End of Quartz

            // Starts the scheduler with the host and stops it on shutdown, so the jobs above run
            // only while the host is running.
            services.AddQuartzHostedService();
            // .Result blocks until the scheduler is available. As a singleton, this happens only
            // once, on first resolution.
            services.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>().GetScheduler().Result);
            services.AddHostedService<ScheduleListenerService>();
            services.AddHostedService<ScheduledUpdateService>();
            services.AddHostedService<UsedSpaceService>();

            services.AddDataProtection().SetAdminApplicationName();

            services.AddOpenTelemetry()
                    .WithMetrics(m =>
                    {
                        m.AddMeter("BRIVOLIA.QueueUpDown");
                        // AlwaysOn records exemplars for every measurement, not just sampled ones.
                        m.SetExemplarFilter(ExemplarFilterType.AlwaysOn);
                        // Counters are exported without the usual "_total" suffix, so the scraped
                        // names match the instrument names.
                        m.AddPrometheusExporter(options => options.DisableTotalNameSuffixForCounters = true);
                    });
        }

        // ConfigureContainer is where you can register things directly
        // with Autofac. This runs after ConfigureServices so the things
        // here will override registrations made in ConfigureServices.
        // Don't build the container; that gets done for you.
        public void ConfigureContainer(ContainerBuilder builder)
        {
            // Modules are added after the ConfigureServices registrations, and among themselves a
            // later registration wins when one service is resolved, so moving a module can change
            // which implementation is injected.
            builder.RegisterModule<_BRIVOLIA.Push.Autofac.PushModule>();
            builder.RegisterModule<_BRIVOLIA.Filesystem.Autofac.FilesystemModule>();
            builder.RegisterModule<_BRIVOLIA.Recordings.Autofac.SollavexRecordingsModule>();
            builder.RegisterModule<_BRIVOLIA.Integration.Trunks.Autofac.TrunksIntegrationModule>();
            builder.RegisterModule<XAPIModule>();
            builder.RegisterModule<_BRIVOLIA.AuditLog.Autofac.AuditModule>();
            builder.RegisterModule<_BRIVOLIA.AuditLog.Autofac.AuditWriterModule>();
            builder.RegisterModule<_BRIVOLIA.Firmwares.Autofac.FirmwaresModule>();
            builder.RegisterModule<ExtensionUtilsModule>();
            builder.RegisterModule<_BRIVOLIA.GatewayService.Server.Autofac.GatewayModule>();
            builder.RegisterModule<SOLLAVEX.Configuration.Templates.Autofac.TemplateModule>();
            builder.RegisterModule<_BRIVOLIA.Reports.Autofac.ReportsModule>();
            builder.RegisterModule<GraphAccessModule>();
            builder.RegisterModule<_BRIVOLIA.Mail.Autofac.SollavexMailModule>();
            builder.RegisterModule<Integration.Microsoft365.Autofac.Microsoft365IntegrationModule>();
            builder.RegisterModule<Integration.Google.Autofac.IntegrationGoogleModule>();
            builder.RegisterModule<Integration.Google.Workspace.Autofac.GoogleWorkspaceIntegrationModule>();
            builder.RegisterModule<ConfigurationManagementModel.ConfigurationModelModule>();
            builder.RegisterModule<ManagementConsoleJS.Autofac.ManagementConsoleModule>();
            builder.RegisterModule<AuthorizationModule>();
            builder.RegisterModule<PresenceModule>();
            builder.RegisterModule<UserDataModule>();
            builder.RegisterModule<SbcModule>();
            builder.RegisterModule<ServiceManagerModule>();
            builder.RegisterModule<ProductUpdaterModule>();
            // Kept next to the updater module whose services it works with.
            builder.RegisterModule<ProductUpdaterAutoActivateModule>();
            builder.RegisterModule<CrmIntegrationModule>();
            builder.RegisterModule<IntegrationCrmEngineModule>();
        }

        // Configure is where you add middleware. This is called after
        // ConfigureContainer. You can use IApplicationBuilder.ApplicationServices
        // here if you need to resolve things from the container.
        public void Configure(IApplicationBuilder app)
        {
            // CreateDirectory does nothing if the folder exists. It is needed because
            // PhysicalFileProvider throws when its root folder is missing.
            var myPhonePath = Path.Combine(contentRoot, "Instance1", "Data", "Http", "Interface", "MyPhone");
            Directory.CreateDirectory(myPhonePath);

            var userImagesPath = PathUtils.GetUserImagesPath();
            Directory.CreateDirectory(userImagesPath);

            // Route debugging and the detailed exception page are enabled only in development.
            if (_isDevelopment)
            {
                app.UseODataRouteDebug();
                app.UseDeveloperExceptionPage();
            }

            // The branch keeps the "/metrics" segment, so the scraping endpoint set to the same
            // path matches it. Because a Map branch never rejoins the main pipeline, scrapes skip
            // forwarded headers, logging and the blacklist.
            app.Map("/metrics", true, i => i.UseOpenTelemetryPrometheusScrapingEndpoint("/metrics"));
            // Must run before the logging and blacklist middleware so that they see the forwarded
            // client address and scheme.
            app.UseForwardedHeaders();

            app.UseMiddleware<RequestLoggingMiddleware>();
            app.UseMiddleware<BlacklistMiddleware>();

            // Must come before UseStaticFiles; it only rewrites a folder request to its default
            // document, which UseStaticFiles then serves.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            // User images are served from their own folder under the /user_images prefix.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(userImagesPath),
                RequestPath = new Microsoft.AspNetCore.Http.PathString("/user_images")
            });

            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(myPhonePath),
                RequestPath = new Microsoft.AspNetCore.Http.PathString("/MyPhone")
            });

            // SwaggerAllowMiddleware runs before both the JSON and UI handlers in this branch. The
            // kept "/swagger" segment lets the route template match.
            app.Map("/swagger", true, n =>
            {
                n.UseMiddleware<ManagementConsoleJS.Swagger.SwaggerAllowMiddleware>();
                n.UseSwagger(options =>
                {
                    // Produces paths such as /swagger/web/swagger.json, which the UI endpoints
                    // below point to.
                    options.RouteTemplate = "/swagger/{documentName}/swagger.json";
                });

                n.UseSwaggerUI(opt =>
                {
                    opt.SwaggerEndpoint("/swagger/web/swagger.json", $"BRIVOLIA PhoneSystem Webclient API V1");
                    // This document is served outside the /swagger branch, at the XAPI path.
                    opt.SwaggerEndpoint("/xapi/v1/swagger.yaml", $"BRIVOLIA XAPI API V1");
                    opt.SwaggerEndpoint("/swagger/ccapi/swagger.json", $"BRIVOLIA CALL CONTROL API V1");
                });
            });

            //Do not use CORS Headers if this is an XAPI request
            app.UseRouting();
            // Both branches sit between UseRouting and UseEndpoints, so CORS can read endpoint
            // metadata. Non-XAPI requests use the default CORS handling.
            app.UseWhen(
                context => context.Request.IsXAPI() == false,
                corsApp =>
                {
                    corsApp.UseCors();
                }
            );

            app.UseWhen(
                context => context.Request.IsXAPI(),
                corsApp =>
                {
                    // XAPI requests always get the "Electron" policy and then
                    // FixODataMiddlewareForNginx.
                    corsApp
                         .UseCors("Electron")
                         .UseMiddleware<FixODataMiddlewareForNginx>();
                });

            // The output cache policies named in ConfigureServices take effect here.
            app.UseOutputCache();
            // Authentication must run before authorization so that the user is set when policies
            // are checked.
            app.UseAuthentication();
            app.UseAuthorization();

            //Gather Post-Auth statistics
            app.UseMiddleware<VersionMiddleware>();


            // Must come before the endpoints so that controllers can accept WebSocket upgrade
            // requests.
            app.UseWebSockets();
            app.UseEndpoints(endpoints =>
            {
                // Only attribute-routed controllers are mapped; the conventions set in
                // ConfigureServices apply to them.
                endpoints.MapControllers();
            });
        }
    }
}
