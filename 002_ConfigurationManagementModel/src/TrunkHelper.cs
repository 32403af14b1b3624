/*
 * Creates external lines from gateway and provider templates and configures existing lines as
 * master or slave bridges, applying fixed defaults for direction, call limits, generated
 * passwords, tunnel ports and codecs. Gateway creation sizes the call limit through CallsPerPort
 * and answers every template variable. Both bridge methods end in SetGatewayParameters, which
 * gives them the same display-name bindings, codecs and registration rule. Nothing is stored
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace ConfigurationManagementModel;

public static class TrunkHelper
{
    /// <summary>
    /// Unlisted types, like Analog, count as one call per port.
    /// </summary>
    public static int CallsPerPort(GatewayType type)
    {
        switch (type)
        {
            case GatewayType.Analog:
                return 1;
            case GatewayType.FXO:
                return 2;
            case GatewayType.E1:
                return 30;
            case GatewayType.T1US:
                return 23;
            default:
                return 1;
        }
    }

    public static ExternalLine CreateGateway(GatewayTemplate template, string number)
    {
        ExternalLine nativeTrunk = template.CreateGateway(number);
        nativeTrunk.AuthID = nativeTrunk.Number;
        nativeTrunk.Gateway.Type = template.Type;
        nativeTrunk.Direction = DirectionType.Both;

        nativeTrunk.AuthPassword = GenericUtilsNet.PasswordGenerator.DefaultPassword();
        // For example, an E1 template with 2 lines gets 30 * 2 = 60 calls, and an unlisted type
        // with 4 lines gets 4.
        nativeTrunk.SimultaneousCalls = CallsPerPort(template.Type) * template.Lines;

        var varAnswers = new Dictionary<string, string> { };

        // variables to provide values for
        var portNumberValue = Constants.PortNumberPrefix + template.Lines;
        // This is set before the loop so the computed port value stays when the template offers
        // it; the loop overwrites it only when no choice matches.
        varAnswers[Constants.PortNumberVariableName] = portNumberValue;

        foreach (var templateVariable in template.Variables)
        {
            if (templateVariable.Name.Equals(Constants.PortNumberVariableName))
            {
                // fall back to the first choice when the port number is not offered
                if (!templateVariable.Choices.Any(x => x.Name.Equals(portNumberValue)))
                {
                    // Assumes the port variable has at least one choice; First throws
                    // InvalidOperationException otherwise.
                    varAnswers[templateVariable.Name] = templateVariable.Choices.First().Name;
                }

                continue;
            }

            // Order matters: a variable with choices, even the mask variable, takes its first
            // choice before the fixed mask or default-value rules apply.
            if (templateVariable.Choices.Length != 0)
            {
                // pick the first choice for the variables
                varAnswers[templateVariable.Name] = templateVariable.Choices.First().Name;
                continue;
            }

            if (templateVariable.Name.Equals("%%gateway_mask%%"))
            {
                varAnswers[templateVariable.Name] = "255.255.255.0";
                continue;
            }

            // A null or empty default becomes an empty string, so every answer is non-null.
            varAnswers[templateVariable.Name] = string.IsNullOrEmpty(templateVariable.DefaultValue)
                ? string.Empty
                : templateVariable.DefaultValue;
        }

        nativeTrunk.Gateway.VariableChoices = varAnswers;
        return nativeTrunk;
    }

    public static ExternalLine CreateVoipProvider(VoipProviderTemplate template, string number)
    {
        var nativeTrunk = template.CreateVoipProvider(number);
        // Providers always get 10 calls and both directions, whatever the template says.
        nativeTrunk.SimultaneousCalls = 10;
        nativeTrunk.Gateway.Type = GatewayType.VoipProvider;
        nativeTrunk.Direction = DirectionType.Both;
        return nativeTrunk;
    }

    /// <summary>
    /// Configures the given line in place rather than creating one. It uses tunnel port 5090 and,
    /// unlike the slave setup, generates a password.
    /// </summary>
    public static void CreateMasterBridge(IPhoneSystem phoneSystem, ExternalLine nativeTrunk)
    {
        nativeTrunk.AuthID = nativeTrunk.Number;
        nativeTrunk.SimultaneousCalls = 10;
        nativeTrunk.Gateway.Name = "New master bridge";
        nativeTrunk.Gateway.Type = GatewayType.Bridge;
        nativeTrunk.AuthPassword = GenericUtilsNet.PasswordGenerator.DefaultPassword();

        nativeTrunk.SetReceiveInfo(false);
        nativeTrunk.SetReceiveExtensions(new HashSet<int>());
        nativeTrunk.SetPublishInfo(false);
        nativeTrunk.SetPublicInfoGroups([], phoneSystem);
        nativeTrunk.SetTunnelRemotePort(5090);
        nativeTrunk.SetEnableInboundCalls(true);
        nativeTrunk.SetEnableOutboundCalls(true);

        SetGatewayParameters(phoneSystem, nativeTrunk.Gateway);
    }

    /// <summary>
    /// Differs from the master setup in using port 5060 and generating no password. It also sets
    /// registration options through casts that throw InvalidCastException unless Gateway is a
    /// VoipProvider.
    /// </summary>
    public static void CreateSlaveBridge(IPhoneSystem phoneSystem, ExternalLine nativeTrunk)
    {
        nativeTrunk.AuthID = nativeTrunk.Number;
        nativeTrunk.SimultaneousCalls = 10;
        nativeTrunk.Gateway.Name = "New slave bridge";
        nativeTrunk.Gateway.Type = GatewayType.BridgeSlave;

        nativeTrunk.SetReceiveInfo(false);
        nativeTrunk.SetReceiveExtensions(new HashSet<int>());
        nativeTrunk.SetPublishInfo(false);
        nativeTrunk.SetPublicInfoGroups([], phoneSystem);
        nativeTrunk.SetTunnelRemotePort(5060);
        nativeTrunk.SetEnableInboundCalls(true);
        nativeTrunk.SetEnableOutboundCalls(true);

        ((VoipProvider)nativeTrunk.Gateway).IPInRegistrationContact = IPInRegistrationContactType.Original;
        ((VoipProvider)nativeTrunk.Gateway).TimeBetweenReg = 60;

        SetGatewayParameters(phoneSystem, nativeTrunk.Gateway);
    }

    /// <summary>
    /// Each First throws if the parameter offers no $CallerName value. Codecs are resolved by RFC
    /// name in the listed order, and OutboundParams is replaced by just the two bindings.
    /// </summary>
    private static void SetGatewayParameters(IPhoneSystem phoneSystem, Gateway gateway)
    {
        var fromDisplayName = phoneSystem.GetGatewayParameterByName("FromDisplayName");
        var fromDisplayNameValue =
            fromDisplayName.PossibleValuesAsOutbound.First(x => x.Name == "$CallerName");

        var remotePartyIDCallingPartyDisplayName =
            phoneSystem.GetGatewayParameterByName("RemotePartyIDCallingPartyDisplayName");
        var remotePartyIDCallingPartyDisplayNameValue =
            remotePartyIDCallingPartyDisplayName.PossibleValuesAsOutbound.First(x => x.Name == "$CallerName");

        var param1 = gateway.CreateGatewayParameterBinding(fromDisplayName, fromDisplayNameValue, null);
        var param2 = gateway.CreateGatewayParameterBinding(remotePartyIDCallingPartyDisplayName,
            remotePartyIDCallingPartyDisplayNameValue, null);

        gateway.Codecs = new List<string> { "PCMU", "PCMA", "G722", "GSM" }.Select(phoneSystem.GetCodecByRFCName)
            .ToArray();
        gateway.OutboundParams = new[] { param1, param2 };
        gateway.RequireRegistrationFor = RequireRegistrationForType.Inbound;
    }
    public static bool IsBridge(GatewayType? type)
    {
        // A null type equals none of the members, so null gives false.
        return type == GatewayType.Bridge || type == GatewayType.BridgeSlave || type == GatewayType.BridgeSlaveNG;
    }

    public static bool IsGenericGateway(string gatewayTemplateFile)
    {
        // Exact, case-sensitive match on the file name alone.
        return gatewayTemplateFile == "generic.gw.xml";
    }
}
