using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Hosting
{
    public static class HostingExtensions
    {
        /// <summary>
        /// Adds MVC controllers and the assembly of T as a source of them.
        /// </summary>
        public static void RegisterHostController<T>(this DependencyFactoryBase factory)
        {
            factory.Services.AddControllers().AddApplicationPart(typeof(T).Assembly);
        }
    }
}
