/*
 * Bundles client settings and OAuth settings as read-only properties of one object.
 */
namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public interface ITrafficEventManagerClientConfigs
    {
        TrafficEventManagerClientConfig ClientConfig { get; }
        OAuthConfig OAuthConfig { get; }
    }
}
