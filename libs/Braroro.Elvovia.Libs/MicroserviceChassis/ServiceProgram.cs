using System;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.AspNetCore.Builder;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        /// <summary>
        /// Builds the web host from the factory's registrations, with appsettings.json read beside
        /// the program and overridden by the arguments (the process's own when none are given), and
        /// runs it until shutdown.
        /// </summary>
        public static async Task Main(DependencyFactoryBase factory, string[] args = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args ?? Environment.GetCommandLineArgs()[1..],
                ContentRootPath = AppContext.BaseDirectory,
            });
            factory.Initialize(builder.Services, builder.Configuration);

            var app = builder.Build();
            app.UseCors();
            app.MapControllers();
            await app.RunAsync();
        }
    }
}
