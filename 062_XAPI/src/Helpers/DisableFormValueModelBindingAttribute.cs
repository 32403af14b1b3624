/*
 * Resource filter attribute for controllers or actions. Before model binding it removes the form,
 * form-file and jQuery form value provider factories, so action parameters are not bound from form
 * fields or uploaded files.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace XAPI.Helpers
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
    {
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            var factories = context.ValueProviderFactories;
            factories.RemoveType<FormValueProviderFactory>();
            factories.RemoveType<FormFileValueProviderFactory>();
            factories.RemoveType<JQueryFormValueProviderFactory>();
        }

        /// <summary>
        /// Nothing needs undoing after the action runs.
        /// </summary>
        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }
    }
}
