/*
 * Registers MVC services and builds the request pipeline at startup. Configure picks error
 * handling by environment, registers the component license, orders routing, authorization and
 * endpoints, and maps the conventional Home/Index route. It then copies the client scripts and
 * theme stylesheets from node_modules into wwwroot, so the static file middleware can serve them.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syncfusion.Licensing;
using System.IO;

namespace svc
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews();
            services.AddMvc().AddJsonOptions(x => { });
            // Clients must send the antiforgery token in the "xsrf-token" request header.
            services.AddAntiforgery(o => o.HeaderName = "xsrf-token");
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Development shows full exception details. Other environments re-run the request
            // through /Home/Error and send HSTS headers.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
                app.UseHsts();
            }
            // Registers the component license key once per process during startup.
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            app.UseHttpsRedirection();
            app.UseStaticFiles();
            
            // UseRouting has to come before UseAuthorization and UseEndpoints, so that
            // authorization can see the endpoint that was selected.
            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                // An empty path maps to HomeController.Index, and id is optional.
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=Home}/{action=Index}/{id?}");
            });

            // Runs only when the packages are installed locally. Each target folder is created and
            // filled only when it does not exist yet, so a folder that already exists is left
            // untouched on later starts.
            if (Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "node_modules", "@syncfusion")))
            {
                if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "js", "ej2")))
                {
                    Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "js", "ej2"));
                    File.Copy(Path.Combine(Directory.GetCurrentDirectory(), "node_modules", "@syncfusion", "ej2-js-es5", "scripts", "ej2.min.js"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "js", "ej2", "ej2.min.js"));

                }
                // Five theme stylesheets are copied under their own names into wwwroot/css/ej2.
                if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "css", "ej2")))
                {
                    Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "css", "ej2"));
                    File.Copy(Path.Combine(Directory.GetCurrentDirectory(), "node_modules", "@syncfusion", "ej2-js-es5", "styles", "bootstrap.css"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "css", "ej2", "bootstrap.css"));
                    File.Copy(Path.Combine(Directory.GetCurrentDirectory(), "node_modules", "@syncfusion", "ej2-js-es5", "styles", "bootstrap4.css"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "css", "ej2", "bootstrap4.css"));
                    File.Copy(Path.Combine(Directory.GetCurrentDirectory(), "node_modules", "@syncfusion", "ej2-js-es5", "styles", "material.css"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "css", "ej2", "material.css"));
                    File.Copy(Path.Combine(Directory.GetCurrentDirectory(), "node_modules", "@syncfusion", "ej2-js-es5", "styles", "highcontrast.css"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "css", "ej2", "highcontrast.css"));
                    File.Copy(Path.Combine(Directory.GetCurrentDirectory(), "node_modules", "@syncfusion", "ej2-js-es5", "styles", "fabric.css"),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "css", "ej2", "fabric.css"));

                }
            }
        }
    }
}
