using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class MicroserviceExtensions
    {
        /// <summary>
        /// Registers what every service shares: the "allowAny" CORS policy that the controllers
        /// name, the JSON serializer and the message broker (connected on first use).
        /// </summary>
        public static void UseMicroserviceDefaults(this DependencyFactoryBase factory)
        {
            factory.Services.AddCors(options => options.AddPolicy("allowAny", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            factory.Services.AddSingleton<IJsonSerializer, NewtonsoftJsonSerializer>();
            factory.Services.AddSingleton<IMessageBroker, RabbitMqMessageBroker>();
        }
    }
}
