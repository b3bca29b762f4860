using System;
using System.Reflection;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    public static class ConfigExtensions
    {
        /// <summary>
        /// Binds TImplementation from the section named by its [ConfigSection] and registers the
        /// bound object as the singleton TInterface.
        /// </summary>
        public static void RegisterConfig<TInterface, TImplementation>(this DependencyFactoryBase factory)
            where TInterface : class
            where TImplementation : class, TInterface
        {
            var section = typeof(TImplementation).GetCustomAttribute<ConfigSectionAttribute>().Name;
            var config = factory.Configuration.GetSection(section).Get<TImplementation>()
                ?? throw new InvalidOperationException($"Missing configuration section '{section}'");
            factory.Services.AddSingleton<TInterface>(config);
        }
    }
}
