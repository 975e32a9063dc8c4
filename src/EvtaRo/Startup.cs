using EvtaRo.Helpers;
using EvtaRo.Models;
using EvtaRo.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EvtaRo
{
    public class Startup(IConfiguration configuration)
    {
        public IConfiguration Configuration { get; } = configuration;

        // This method gets called by the runtime. Use this method to add services to the container
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddMvc(options => options.Filters.Add(typeof(FennotraBrowserExceptionsFilter)));

            // Register the Swagger services
            services.AddSwaggerGen();

            // The current directory is set to the executable folder so that the relative
            // appsettings file names resolve there.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Defaults to Production when the variable is unset. The environment file is added
            // last, so its values override the base file.
            string env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
            var builder = new ConfigurationBuilder().AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                                                    .AddJsonFile($"appsettings.{env}.json", optional: true);

            var config = builder.Build();

            // AppSettings binds to this separately built configuration, not to the injected
            // Configuration.
            services.Configure<AppSettings>(config.GetSection(AppSettings.ConfigName));

            // Register browser services
            FennotraBrowserDependencyRegistry.RegisterServices(services);
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline
        public void Configure(IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IHostingEnvironment env)
        {
            // global cors policy: only pages from the address the browser was launched with
            app.UseCors(x => x.SetIsOriginAllowed(origin => IsLaunchOrigin(app.ApplicationServices, origin)).AllowAnyMethod().AllowAnyHeader());

            // Configure endpoints for controllers
            app.UseMvc();

            // Enable Swagger middleware
            if (env.IsDevelopment())
            {
                // Swagger endpoints are exposed only in the Development environment.
                app.UseSwagger();
                app.UseSwaggerUI();
            }
        }

        private static bool IsLaunchOrigin(IServiceProvider services, string origin)
        {
            try
            {
                var launchUrl = services.GetRequiredService<ILaunchContextBuilder>().BuildAsync(0).Result.Url;
                return string.Equals(new Uri(launchUrl).GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase);
            }
            catch (LaunchUrlValidationException)
            {
                return false;
            }
        }
    }
}
