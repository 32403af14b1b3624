/*
 * Rejects any action whose bound parameters failed validation, answering 400 with the model-state
 * errors. The convention attaches that filter to every controller when the application model is
 * built.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ManagementConsoleJS.Filters
{
    public sealed class ModelStateValidationFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);

            if (!context.ModelState.IsValid)
            {
                // Setting Result here stops the action from running.
                context.Result = new BadRequestObjectResult(context.ModelState);
            }
        }
    }

    public class ModelStateValidatorConvention : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers)
            {
                controller.Filters.Add(new ModelStateValidationFilterAttribute());
            }
        }
    }
}
