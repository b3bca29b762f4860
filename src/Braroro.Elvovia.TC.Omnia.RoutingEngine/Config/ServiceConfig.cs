/*
 * Concrete settings object tagged with the "ServiceConfig" section name and registered as
 * IServiceConfig in DependencyFactory.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Config
{
    [ConfigSection("ServiceConfig")]
    public class ServiceConfig :
        IServiceConfig
    {
        public string MireoUrl { get; set; }
    }
}
