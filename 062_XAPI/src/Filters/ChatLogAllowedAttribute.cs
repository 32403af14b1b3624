/*
 * Guards the chat history exports and chat reports: while the phone system keeps no chat log
 * (parameter ENABLE_CHAT_LOGS off, set by SystemStatus/SetChatLogStatus) the action is refused
 * with 403. Used through TypeFilter, so the phone system comes from the container.
 */
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using SOLLAVEX.Configuration;

namespace XAPI.Filters;

public sealed class ChatLogAllowedAttribute(IPhoneSystem phoneSystem) : Attribute, IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        if (!phoneSystem.GetProperty(ParameterDefinitions.EnableChatLogs))
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
