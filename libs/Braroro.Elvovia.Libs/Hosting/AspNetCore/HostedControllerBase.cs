using Microsoft.AspNetCore.Mvc;

namespace Braroro.Elvovia.TC.Libs.Hosting.AspNetCore
{
    /// <summary>
    /// Base of the REST controllers that a service registers with RegisterHostController.
    /// </summary>
    public abstract class HostedControllerBase : ControllerBase
    {
    }
}
