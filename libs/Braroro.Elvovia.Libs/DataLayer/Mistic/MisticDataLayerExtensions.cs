/*
 * Wires the user-name lookup into dependency injection as one shared instance.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.DataLayer.Notifications;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Mistic
{
    public static class MisticDataLayerExtensions
    {
        /// <summary>
        /// Registers the notification agent over the "Mistic" connection string.
        /// </summary>
        public static void UseDataLayerMistic(this DependencyFactoryBase factory)
        {
            // The agent is built at registration, so the connection string is read once. Its
            // constructor only stores the string.
            factory.Services.AddSingleton<INotificationAgent>(new NotificationAgent(factory.Configuration.GetConnectionString("Mistic")));
        }
    }
}
