using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    /// <summary>
    /// Composition root of a service. The chassis hands it the host's container and configuration,
    /// then OnInitialize and the chassis extension methods register into them.
    /// </summary>
    public abstract class DependencyFactoryBase
    {
        internal IServiceCollection Services { get; private set; }

        internal IConfiguration Configuration { get; private set; }

        internal void Initialize(IServiceCollection services, IConfiguration configuration)
        {
            this.Services = services;
            this.Configuration = configuration;
            this.OnInitialize();
        }

        protected abstract void OnInitialize();

        public void RegisterTypeAsSingleton<TInterface, TImplementation>()
            where TInterface : class
            where TImplementation : class, TInterface
        {
            this.Services.AddSingleton<TInterface, TImplementation>();
        }
    }

    public abstract class DependencyFactoryBase<T> : DependencyFactoryBase
        where T : DependencyFactoryBase<T>, new()
    {
        public static T Instance { get; } = new T();
    }
}
