/*
 * Configures the workflow manager's dependency container in one override: microservice defaults
 * first, then four configuration bindings, the Omnia and Mistic data layers, four hosted services,
 * three singletons and the WorkflowController host endpoint.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TrafficEventManagerClient;
using WorkflowManager;
using WorkflowManager.Config;
using WorkflowManager.Controllers;
using WorkflowManager.Service;

namespace Braroro.Elvovia.TC.WorkflowManager
{
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            this.UseMicroserviceDefaults();

            // Each RegisterConfig pairs a configuration interface with its concrete class, so
            // consumers such as SituationMessageFactory can receive IWorkflowManagerConfiguration
            // through their constructors.
            this.RegisterConfig<IWorkflowManagerConfiguration, WorkflowManagerConfiguration>();
            this.RegisterConfig<IUserTaskConfiguration, UserTaskConfiguration>();
            this.RegisterConfig<ITrafficEventManagerClientConfigs, TrafficEventManagerClientConfigs>();
            this.RegisterConfig<IScheduledHTOverTaskConfiguration, ScheduledHTOverTaskConfiguration>();

            this.UseDataLayerOmnia();
            this.UseDataLayerMistic();

            this.RegisterService<CoreService>();
            this.RegisterService<TaskTimeoutService>();
            this.RegisterService<CheckUserTask>();
            this.RegisterService<CheckScheduledHTOverTask>();

            // As singletons, one assignment manager, one message factory and one cache are shared
            // by every service that resolves them.
            this.RegisterTypeAsSingleton<ITaskAssignmentManager, TaskAssignmentManager>();
            this.RegisterTypeAsSingleton<ISituationMessageFactory, SituationMessageFactory>();
            this.RegisterTypeAsSingleton<IScheduledHTOverCache, ScheduledHTOverCache>();

            this.RegisterHostController<WorkflowController>();
        }
    }
}
