/*
 * Entry point that hands the singleton DependencyFactory to the shared ServiceProgram runner and
 * awaits whatever task that runner returns.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine
{
	public static class Program
	{
		public static async Task Main() =>
			await ServiceProgram.Main(DependencyFactoryBase<DependencyFactory>.Instance);
	}
}
