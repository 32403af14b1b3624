/*
 * Copies the web call-button settings from an XClickToCall model onto a DN as properties. Only
 * fields the model carries are written, so a null field leaves the existing DN property as it was.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI.Extensions;

internal static class XClickToCallExtensions
{
    internal static void SetCallUsProperties(this XClickToCall model, DN? dn)
    {
        // ClickToCallId is what gets saved as the call-us friendly name.
        var friendlyName = model.ClickToCallId;
        if (friendlyName != null)
        {
            dn.SetProperty(DNExtension.DnCallUsFriendlyName, friendlyName);
        }

        // The property pattern tests the nullable bool for a value and unwraps it in one step, so
        // both true and false are written.
        if (model.CallUsEnablePhone is { } enablePhone)
        {
            dn.SetProperty(DNExtension.DnCallUsEnablePhone, enablePhone);
        }

        if (model.CallUsEnableChat is { } enableChat)
        {
            dn.SetProperty(DNExtension.DnCallUsEnableChat, enableChat);
        }

        if (model.CallUsEnableVideo is { } enableVideo)
        {
            dn.SetProperty(DNExtension.DnCallUsEnableVideo, enableVideo);
        }

        if (model.CallUsRequirement is { } requirement)
        {
            // The requirement is saved as its integer enum value, not its name.
            dn.SetProperty(DNExtension.DnCallUsRequirement, (int)requirement);
        }
    }
}
