/*
 * Entry point that awaits the chassis ServiceProgram.Main with the shared DependencyFactory
 * instance and the command-line arguments.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

namespace Braroro.Elvovia.TC.WorkflowManager
{
    public static class Program
    {
        public static async Task Main(string[] args)
            => await ServiceProgram.Main(DependencyFactory.Instance, args);
    }
}
