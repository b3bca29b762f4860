/*
 * Wires the service together: microservice defaults first, then the config binding, then the
 * controller. Program passes the singleton instance of this factory to the host runner.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.RoutingEngine.Config;
using Braroro.Elvovia.TC.Omnia.RoutingEngine.Controllers;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine
{
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            this.UseMicroserviceDefaults();
            this.RegisterConfig<IServiceConfig, ServiceConfig>();
            this.RegisterHostController<RoutingController>();
        }
    }
}
