/*
 * Holds the base address that RoutingController puts in front of each travel-time request path.
 */
namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Config
{
    public interface IServiceConfig
    {
        string MireoUrl { get; set; }
    }
}
