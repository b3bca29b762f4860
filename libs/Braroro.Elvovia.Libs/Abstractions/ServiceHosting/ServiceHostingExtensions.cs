using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public static class ServiceHostingExtensions
    {
        /// <summary>
        /// Registers T as a hosted service, started and stopped with the host.
        /// </summary>
        public static void RegisterService<T>(this DependencyFactoryBase factory)
            where T : class, IHostedService
        {
            factory.Services.AddHostedService<T>();
        }
    }
}
