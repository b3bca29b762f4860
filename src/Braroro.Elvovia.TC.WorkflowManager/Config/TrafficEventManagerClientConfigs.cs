/*
 * Binds the TrafficEventManagerClient config section, grouping the client's own settings with the
 * OAuth settings it authenticates with.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TrafficEventManagerClient;

namespace WorkflowManager.Config
{
    [ConfigSection( "TrafficEventManagerClient" )]
    public class TrafficEventManagerClientConfigs : ITrafficEventManagerClientConfigs
    {
        public TrafficEventManagerClientConfig ClientConfig { get; set; }
        public OAuthConfig OAuthConfig { get; set; }
    }
}
