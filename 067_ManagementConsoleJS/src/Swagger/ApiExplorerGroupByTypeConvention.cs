/*
 * Hides every controller whose name contains "Metadata" from API exploration, so generated docs
 * omit its actions.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace ManagementConsoleJS.Swagger;

class ApiExplorerGroupByTypeConvention : IControllerModelConvention
{
    /// <summary>
    /// Used by SwaggerExtensions as the name of the web client document.
    /// </summary>
    public const string WebclientDocumentName = "web";

    public void Apply(ControllerModel controller)
    {
        if (controller.ControllerName.Contains("Metadata"))
        {
            controller.ApiExplorer.IsVisible = false;
            return;
        }
    }
}
