/*
 * Lists the interfaces available for provisioning, wrapping each returned value as the Id of an
 * XNetworkInterface so OData query options can apply to the list. Any authenticated user may call
 * it.
 */
using System.Linq;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize]
    public class NetworkInterfacesController : ODataController
    {
        [EnableQuery]
        public IActionResult Get([FromServices] IInterfaceList interfaceList)
        {
            return Ok(interfaceList.GetAvailableProvisioningInterfaces(true).Select(i => new Models.XNetworkInterface() { Id = i }));
        }
    }
}
