/*
 * Creates or updates a named inbound TCP allow rule in the Windows firewall through late-bound COM
 * calls. The policy object's Rules collection is read and the rule is looked up by name. A missing
 * rule leads to a fresh rule object that is filled in and added to the collection. An existing
 * rule is left untouched when its LocalPorts text already equals the port, and otherwise has its
 * properties rewritten in place. Every COM object obtained is released in a finally block, and any
 * OS other than Windows gets a NotImplementedException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace PostInstall
{
	public class WindowsFirewall : IFirewall
	{
		private readonly ILogger<WindowsFirewall> _logger;

		public WindowsFirewall(ILogger<WindowsFirewall> logger)
		{
			_logger = logger;
		}

        /// <summary>
        /// Once a rule is going to be written, all of its properties are set, so an existing rule
        /// with a wrong port also has its action, direction, protocol, interface types and
        /// description reset.
        /// </summary>
        public void AddFirewallRule(ushort port, string name)
        {
            _logger.LogInformation("Setup firewall for windows. Rule: port = `{Port}`, name = `{Name}`", port, name);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                const string NetFwPolicy2Guid = "HNetCfg.FwPolicy2";
                const string NetFwRuleGuid = "HNetCfg.FWRule";

                dynamic currentPolicy = null;
                dynamic currentRules = null;
                dynamic savedRules = null;
                try
                {
                    // If the ProgID is not registered, GetTypeFromProgID yields null and
                    // CreateInstance throws, so the exception leaves the method after the finally
                    // block has run.
                    currentPolicy = Activator.CreateInstance(Type.GetTypeFromProgID(NetFwPolicy2Guid));
                    savedRules = currentPolicy?.GetType().InvokeMember("Rules", BindingFlags.GetProperty, Type.DefaultBinder, currentPolicy, Array.Empty<object>(), CultureInfo.InvariantCulture);
                    try
                    {
                        // The Item lookup throws when no rule has this name. InvokeMember can wrap
                        // that error in TargetInvocationException, so both forms are treated as
                        // "not found" and leave currentRules null. Any other error propagates.
                        currentRules = savedRules?.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, Type.DefaultBinder, savedRules, new object[] { name }, CultureInfo.InvariantCulture);
                    }
                    catch (FileNotFoundException)
                    {
                        _logger.LogInformation("Firewall rule with name `{Name}` not found", name);
                    }
                    catch (TargetInvocationException exception) when (exception.InnerException is FileNotFoundException)
                    {
                        _logger.LogInformation("Firewall rule with name `{Name}` not found", name);
                    }

                    // Marks that the rule object is new and must be added to the collection; an
                    // existing rule is changed in place and needs no Add.
                    var shouldAdd = false;
                    if (currentRules == null)
                    {
                        shouldAdd = true;
                        currentRules = Activator.CreateInstance(Type.GetTypeFromProgID(NetFwRuleGuid));
                    }
                    else
                    {
                        _logger.LogInformation("Firewall rule with name `{Name}` found", name);
                        string value = Convert.ToString(currentRules.GetType().InvokeMember(
                            "LocalPorts",
                            BindingFlags.GetProperty,
                            Type.DefaultBinder,
                            currentRules,
                            Array.Empty<object>(),
                            CultureInfo.InvariantCulture));
                        // Only an exact ordinal text match skips the update. Port 5001 matches
                        // "5001", but any other text, such as a list or a range, leads to a
                        // rewrite.
                        if (string.Equals(value, port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                        {
                            _logger.LogInformation("Firewall rule already has correct port `{Port}`. Skip update", port);
                            return;
                        }

                        _logger.LogInformation("Firewall rule has wrong port `{OldValue}`. Update it to port `{NewValue}`", value, port);
                    }

                    var type = currentRules?.GetType();

                    if (type != null)
                    {
                        type.InvokeMember("Action", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { 1 /*NET_FW_ACTION_ALLOW*/ }, CultureInfo.InvariantCulture);
                        type.InvokeMember("Description", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { name }, CultureInfo.InvariantCulture);
                        type.InvokeMember("Direction", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { 1 /*NET_FW_RULE_DIR_IN*/ }, CultureInfo.InvariantCulture);
                        type.InvokeMember("Enabled", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { true }, CultureInfo.InvariantCulture);
                        type.InvokeMember("Protocol", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { 6 /*NET_FW_IP_PROTOCOL_TCP*/ }, CultureInfo.InvariantCulture);
                        type.InvokeMember("InterfaceTypes", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { "All" }, CultureInfo.InvariantCulture);
                        // The port is written as a one-port range, so port 5001 becomes
                        // "5001-5001".
                        type.InvokeMember("LocalPorts", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { $"{port}-{port}" }, CultureInfo.InvariantCulture);
                        type.InvokeMember("Name", BindingFlags.SetProperty, Type.DefaultBinder, currentRules, new object[] { name }, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        _logger.LogInformation("Cannot get a type of firewall rule.");
                    }

                    if(shouldAdd)
                    {
                        // If the Rules collection could not be read, the new rule is built but
                        // never added.
                        if (savedRules == null)
                        {
                            return;
                        }

                        savedRules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, Type.DefaultBinder, savedRules, new object[] { currentRules }, CultureInfo.InvariantCulture);
                    }
                }
                finally
                {
                    // Runs on every exit path, including the early returns and exceptions, so each
                    // COM reference taken above is released once.
                    if (currentPolicy != null) { Marshal.ReleaseComObject(currentPolicy); }
                    if (savedRules != null) { Marshal.ReleaseComObject(savedRules); }
                    if (currentRules != null) { Marshal.ReleaseComObject(currentRules); }
                }
            }
            else
            {
                throw new NotImplementedException();
            }
        }
	}
}
