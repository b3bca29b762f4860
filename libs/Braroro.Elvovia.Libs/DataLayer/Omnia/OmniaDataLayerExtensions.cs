/*
 * Wires the workflow data agent into dependency injection as one shared instance.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia
{
    public static class OmniaDataLayerExtensions
    {
        /// <summary>
        /// Registers the workflow agent over the "Omnia" connection string.
        /// </summary>
        public static void UseDataLayerOmnia(this DependencyFactoryBase factory)
        {
            // The agent is built at registration, so the connection string is read once. Every
            // consumer shares this agent, which opens a new connection per call.
            factory.Services.AddSingleton<IWorkflowManagerAgent>(new WorkflowManagerAgent(factory.Configuration.GetConnectionString("Omnia")));
        }
    }
}
