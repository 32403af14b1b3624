/*
 * Extension methods that read and write phone system settings, mostly by mapping one named
 * parameter to a typed value through GetParameter/SetParameter or a CustomProperties helper. Some
 * settings pack several values into one stored string, such as the CDR "address:port" pair, the
 * quoted folder list and the comma-joined mail list, and the matching getter unpacks it again.
 * Tenant-level settings like office hours, break times, emergency numbers and the voicemail menu
 * use a tenant object fetched per call, disposed on return and saved explicitly. Removing a DN
 * runs FixDns before Delete, so every other DN that still points at it is redirected or pruned and
 * saved first. Console restrictions are committed in one batch, and only a successful commit
 * changes the firewall whitelist entries.
 */
#region Usings

using System.Net;
using Autofac;
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using MimeKit;
using Newtonsoft.Json;
using SOLLAVEX.Configuration;

#endregion

namespace ConfigurationManagementModel
{
    /// <summary>
    /// Represents extension methods for the <see cref="IPhoneSystem"/> interface.
    /// </summary>
    public static class PhoneSystemExtension
    {
        /// <summary>
        /// The private IPv4 blocks, the IPv4 link-local block and the IPv6 link-local block in CIDR
        /// form. UpdateConsoleRestrictions appends them to any user whitelist when access is
        /// restricted.
        /// </summary>
        private static readonly string[] LocalIpAddresses = { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "fe80::/10" };

        /// <summary>
        /// Builds a fresh FailoverOptions and lets it load itself from the phone system. Any
        /// exception from Load is swallowed, so callers always get an object, at worst one with
        /// default values, and never see a load failure.
        /// </summary>
        public static FailoverOptions GetFailoverOptions(this IPhoneSystem ps)
        {
            try
            {
                var res = new FailoverOptions();
                res.Load(ps);
                return res;
            }
            catch
            {
                // A new instance is returned, not the partly loaded one, so the result never mixes
                // loaded and default fields.
                return new FailoverOptions();
            }
        }

        public static void SetFailoverOptions(this IPhoneSystem ps, FailoverOptions failoverOptions)
        {
            // Unlike the getter, this has no guard: any exception from Save reaches the caller.
            failoverOptions.Save(ps);
        }


        public static Uri GetRedirectUrl(this IPhoneSystem phoneSystem, string callbackPath)
        {
            // The base is the WEB_ROOT_EXT_SEC parameter. Path replaces whatever path it held,
            // while scheme, host and port are kept.
            var uriBuilder = new UriBuilder(phoneSystem.GetParameterValue("WEB_ROOT_EXT_SEC") ?? string.Empty)
            {
                Path = callbackPath
            };

            if (uriBuilder.Uri.IsDefaultPort)
            {
                uriBuilder.Port = -1;
            }

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Gets the Property defined by propertyInfo
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="propertyInfo"></param>
        /// <returns></returns>
        public static object? GetProperty(this IPhoneSystem ps, IParameterObj propertyInfo)
        {
            // A missing parameter is passed to the decoder as an empty string, so DecodeOrDefault
            // alone decides whether that becomes a value or the default.
            return propertyInfo.DecodeOrDefault(ps.GetParameterValue(propertyInfo.Name) ?? string.Empty);
        }

        /// <summary>
        /// Sets the Property defined by propertyInfo,
        /// unless the current value is already what we want to set
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="propertyInfo"></param>
        /// <param name="value"></param>
        /// <param name="saver"></param>
        public static void SetProperty(this IPhoneSystem ps, IParameterObj propertyInfo, object? value, IOMTransaction? saver = null)
        {
            // Encodes the typed value to its stored string and forwards it, together with the
            // descriptor's description, to the string overload below.
            ps.SetProperty(propertyInfo.Name, propertyInfo.Encode(value), propertyInfo.Description, saver);
        }

        /// <summary>
        /// Gets the <see cref="ParameterObj{TValue}"/> defined by propertyInfo.
        /// If it is not defined yet (or it doesn't have a valid value), then it returns the default value defined in the <see cref="PhonesystemExtensions"/>.
        /// </summary>
        /// <typeparam name="TValue">The parameter type.</typeparam>
        /// <param name="ps">The <see cref="IPhoneSystem"/>.</param>
        /// <param name="propertyInfo">The <see cref="ParameterObj{TValue}"/>.</param>
        /// <returns>Returns the value.</returns>
        public static TValue GetProperty<TValue>(this IPhoneSystem ps, ParameterObj<TValue> propertyInfo)
        {
            return ps.GetParameter(propertyInfo);
        }

        /// <summary>
        /// Sets the <see cref="ParameterObj{TValue}"/> defined by propertyInfo
        /// unless the current value is already what we want to set.
        /// </summary>
        /// <typeparam name="TValue">The parameter type.</typeparam>
        /// <param name="ps">The <see cref="IPhoneSystem"/>.</param>
        /// <param name="propertyInfo">The <see cref="ParameterObj{TValue}"/>.</param>
        /// <param name="value">The value.</param>
        /// <param name="saver">The <see cref="IOMTransaction"/>.</param>
        public static void SetProperty<TValue>(this IPhoneSystem ps, ParameterObj<TValue> propertyInfo, TValue value, IOMTransaction? saver = null)
        {
            ps.SetParameter(propertyInfo, value, saver);
        }

        public static bool IsPropertyEmpty(
          this IPhoneSystem ps,
          string propName)
        {
            // A missing parameter and one stored as an empty string both count as empty.
            return string.IsNullOrEmpty(ps.GetParameterValue(propName));
        }

        [Obsolete("Use GetParameter<TValue>")]
        public static string GetPropertyOrDefault(
          this IPhoneSystem ps,
          string propName,
          string defVal = "")
        {
            // The default is used only when the parameter is missing. A parameter stored as an
            // empty string returns that empty string, not defVal.
            return ps.GetParameterValue(propName) ?? defVal;
        }

        public static void SetProperty(
          this IPhoneSystem ps,
          string propName,
          string value,
          string description = "",
          IOMTransaction? saver = null)
        {
            // Every string write goes through this call with the ParameterType enum's default
            // value. When saver is given, the write joins that transaction.
            ps.SetParameter(propName, value, default(SOLLAVEX.Configuration.ParameterType), description, saver);
        }

        /// <summary>
        /// Determines whether a gateway is a bridge.
        /// </summary>
        /// <param name="gateway">The gateway to check.</param>
        /// <returns>True if the gateway is a bridge; otherwise, false.</returns>
        public static bool IsBridge(this Gateway gateway)
        {
            // Exactly three gateway types count as bridges, and every other type returns false.
            return gateway.Type == GatewayType.Bridge
                   || gateway.Type == GatewayType.SDK2
                   || gateway.Type == GatewayType.Webmeeting;
        }

        public static string GetRemoteMyPhoneUriPath(this IPhoneSystem ps)
        {
            // A constant path. The phone system argument is only there so this can be called as an
            // extension.
            return "/MyPhone/MPWebService.asmx";
        }

        /// <summary>
        /// Gets a list of routable external lines for the specified phone system.
        /// </summary>
        /// <param name="phoneSystem">The phone system.</param>
        /// <returns>Returns a list of routable external lines for the specified phone system.</returns>
        public static IEnumerable<ExternalLine> GetRoutableExternalLines(this IPhoneSystem phoneSystem)
        {
            // Lazy filter that skips webmeeting bridge lines and messaging lines. GetExternalLines
            // is called again each time the result is enumerated.
            return phoneSystem.GetExternalLines().Where((x) => !x.IsWebmeetingBridge() && !x.IsMessaging());
        }

        /// <summary>
        /// Gets all the inbound rules for the phone system.
        /// </summary>
        /// <param name="phoneSystem">The phone system.</param>
        /// <returns>Returns all the inbound rules for the phone system.</returns>
        public static IEnumerable<ExternalLineRule> GetInboundRules(this IPhoneSystem phoneSystem)
        {
            // Flattens the inbound rules of every external line into one lazy sequence, with no
            // de-duplication across lines.
            return phoneSystem.GetExternalLines().SelectMany(x => x.GetInboundRules());
        }

        public static Extension[] GetUserExtensions(this IPhoneSystem phoneSystem)
        {
            // Together with GetHotdeskingExtensions this splits extensions into two disjoint sets.
            // This one is materialized at once, while the hotdesking one stays lazy and queries
            // again on each enumeration.
            return phoneSystem.GetExtensions().Where(e => !e.IsHotdesking()).ToArray();
        }

        public static IEnumerable<Extension> GetHotdeskingExtensions(this IPhoneSystem phoneSystem)
        {
            return phoneSystem.GetExtensions().Where(e => e.IsHotdesking());
        }

        /// <summary>
        /// Picks the number shown as the other side of a call. Outbound calls use the internal
        /// party, except while still dialing. Inbound calls prefer the extension's outbound caller
        /// ID and otherwise use the raw external party.
        /// </summary>
        public static string GetDestinationCallerId(this ActiveConnection connection)
        {
            string caller = "";
            if (connection.IsOutbound)
            {
                DN dn = connection.InternalParty;
                // While the call is Dialing, or when there is no internal party, the internal
                // party is skipped and the connection's own external party is used, if it has one.
                if (dn != null && connection.Status != ConnectionStatus.Dialing)
                {
                    // For an external line, the line's own connection with the same CallID
                    // supplies the external number. If the line has no such connection, the result
                    // stays empty.
                    if (dn is ExternalLine)
                    {
                        ActiveConnection activeConnection = dn.GetActiveConnections().FirstOrDefault(x =>
                            x.CallID == connection.CallID);
                        if (activeConnection != null)
                        {
                            caller = activeConnection.ExternalParty;
                        }
                    }
                    else
                    {
                        caller = dn.Number;
                    }
                }
                else if (!string.IsNullOrEmpty(connection.ExternalParty))
                {
                    caller = connection.ExternalParty;
                }
            }
            else if (connection.InternalParty is Extension e && !string.IsNullOrEmpty(e.OutboundCallerID))
            {
                caller = e.OutboundCallerID;
            }
            else
            {
                caller = connection.ExternalParty;
            }

            return caller;
        }

        public static Group[] GetExtensionGroupsFiltered(this IPhoneSystem ps)
        {
            // Groups for which IsHidden returns true are left out, and the result is copied to an
            // array.
            return ps.GetExtensionGroups().Where(x => !x.IsHidden()).ToArray();
        }

        public static TimeRange[] GetOfficeHours(this IPhoneSystem ps)
        {
            // The tenant is disposed when the method returns, after its Hours schedule has been
            // converted to TimeRange values.
            using var tenant = ps.GetTenant();
            return TimeRange.FromSchedule(tenant.Hours);
        }

        public static TimeRange[] GetOfficeBreakTimes(this IPhoneSystem ps)
        {
            using var tenant = ps.GetTenant();
            return TimeRange.FromSchedule(tenant.BreakTime);
        }

        public static void SetOfficeHours(this IPhoneSystem ps, TimeRange[] timeRanges)
        {
            using var tenant = ps.GetTenant();
            // The whole schedule is replaced by the given ranges and not merged with the stored
            // one. It only persists through the Save that follows.
            tenant.Hours = TimeRange.ToSchedule(timeRanges, RuleHoursType.OfficeHours);
            tenant.Save();
        }

        public static void SetOfficeBreakTimes(this IPhoneSystem ps, TimeRange[] timeRanges)
        {
            using var tenant = ps.GetTenant();
            // Break times are built with the same RuleHoursType as office hours and stored in the
            // tenant's BreakTime schedule.
            tenant.BreakTime = TimeRange.ToSchedule(timeRanges, RuleHoursType.OfficeHours);
            tenant.Save();
        }

        public static string GetVMailNumber(this IPhoneSystem ps)
        {
            // Only the first special menu is used, and it is disposed on return.
            using var sm = ps.GetSpecialMenus().ExtractFirstOrDefault();
            string? num = sm?.Number;
            if (num == null)
            {
                const char c = '9';
                // With no special menu, the fallback is the digit 9 repeated as many times as
                // GetENL returns. For example, 3 gives "999".
                num = new string(c, ps.GetENL());
            }

            return num;
        }

        public static void SetVMailNumber(this IPhoneSystem ps, string number)
        {
            using var tenant = ps.GetTenant();
            // When no special menu exists, the tenant creates one already carrying the requested
            // number. The tenant stays alive until the menu has been disposed, because using
            // variables are disposed in reverse order.
            using var sm = ps.GetSpecialMenus().ExtractFirstOrDefault() ?? tenant.CreateSpecialMenu(number);
            // ID 0 marks a menu just created above and not yet stored. Such a menu is saved even
            // though its number already matches, and an existing menu is saved only when its
            // number differs.
            if (sm.ID == 0 || sm.Number != number)
            {
                if (sm.ID == 0)
                {
                    // Only a newly created menu gets the LAN-only flag. An existing menu keeps its
                    // current flag and only has its number changed.
                    sm.SetProperty(ExtensionExtension.ExtensionAllowLanOnly, true);
                }
                else
                {
                    sm.Number = number;
                }
                sm.Save();
            }
            else
            {
                Log.Trace($"No updates for SetVMailNumber({number})");
            }
        }

        public static int GetSPMax(this IPhoneSystem ps)
        {
            // Only park extensions whose number begins with "SP" are considered. The filtered set
            // is disposed on return.
            using var pks = ps.GetAll<ParkExtension>().GetDisposer(x => x.Number.StartsWith("SP", StringComparison.Ordinal));
            // Parses the text after the two-letter prefix. For example, "SP12" gives 12, and "SPA"
            // does not parse and counts as 0.
            return pks.Select(x => int.TryParse(x.Number.AsSpan(2), out var res) ? res : 0).DefaultIfEmpty(0).Max();
        }

        public static void RemoveDN(this IPhoneSystem ps, DN removedDN)
        {
            // References must be fixed while the removed DN still exists. The delete only happens
            // once all changed DNs have been saved.
            ps.FixDns(removedDN);
            removedDN.Delete();
        }

        internal static void FixDns(this IPhoneSystem ps, DN removedDN)
        {
            // Refreshed first so the comparisons below use its current stored state.
            removedDN.Refresh();
            // Every dangling reference is redirected to the operator extension's DN. If no DN has
            // that number, or the operator is the removed DN itself, the destinations that redirect
            // through RemoveFixDestination end up pointing at nothing.
            var operatorNumber = CustomProperties.GetOperatorExtension(ps);
            using var oper = ps.GetDNByNumber(operatorNumber);
            using var allDns = ps.GetDN().GetDisposer();
            // Every DN except the removed one is checked, and only those whose references changed
            // are saved and logged. All fetched DNs are released through the disposer when the
            // method returns.
            allDns.Where(x => !x.Equals(removedDN) && x.RemoveFixReference(removedDN, removedDN.Equals(oper) ? null : oper)).ForEach(
                x =>
                {
                    x.Save();
                    Log.Trace("DN {0} was fixed", x);
                });
        }

        private static bool RemoveFixReference(this DN shouldBeFixed, DN removedDN, DN redirectToDN)
        {
            // Dispatches on the runtime DN type to the matching RemoveFix overload. Other types
            // report no change, so FixDns never saves them.
            switch (shouldBeFixed)
            {
                case Extension e:
                    return RemoveFix(e, removedDN, redirectToDN);
                case ExternalLine l:
                    return RemoveFix(l, removedDN, redirectToDN);
                case Queue q:
                    return RemoveFix(q, removedDN, redirectToDN);
                case RingGroup r:
                    return RemoveFix(r, removedDN, redirectToDN);
                case IVR ivr:
                    return RemoveFix(ivr, removedDN, redirectToDN);
                default:
                    return false;
            }
        }

        private static void RemoveFixDestination(this Destination destination, DN redirectToDN)
        {
            // Sets both the destination type and the internal target from the DN type. A
            // RoutePoint counts as a Group destination.
            switch (redirectToDN)
            {
                case Extension:
                    destination.To = DestinationType.Extension;
                    destination.Internal = redirectToDN;
                    break;
                case RoutePoint:
                    destination.To = DestinationType.Group;
                    destination.Internal = redirectToDN;
                    break;
                case Queue:
                    destination.To = DestinationType.Queue;
                    destination.Internal = redirectToDN;
                    break;
                case RingGroup:
                    destination.To = DestinationType.Ringgroup;
                    destination.Internal = redirectToDN;
                    break;
                case IVR:
                    destination.To = DestinationType.IVR;
                    destination.Internal = redirectToDN;
                    break;
                // A null redirect target, for example when no operator DN exists, also lands here,
                // because type patterns never match null. The destination then points at nothing.
                default:
                    destination.To = DestinationType.Nothing;
                    destination.Internal = null;
                    break;
            }
        }

        private static void RemoveFixDestination(this ref DestinationStruct destination, DN redirectToDN)
        {
            var fixedDestination = new Destination();
            fixedDestination.CopyFrom(destination);
            fixedDestination.RemoveFixDestination(redirectToDN);
            destination.CopyFrom(fixedDestination);
        }

        private static bool RemoveFix(Extension ext, DN removedDN, DN redirectToDN)
        {
            bool rv = false;
            // Only forwarding rules whose internal target equals the removed DN change. Rules with
            // no internal target are skipped by the null check.
            foreach (var rule in ext.ForwardingRules.Where(rule => rule.Forward.Internal?.Equals(removedDN) ?? false))
            {
                rule.Forward.RemoveFixDestination(redirectToDN);
                rv = true;
            }

            return rv;
        }

        private static bool RemoveFix(ExternalLine line, DN removedDN, DN redirectToDN)
        {
            bool rv = false;
            foreach (var rule in line.RoutingRules)
            {
                var destinationRule = rule.ForwardDestinations;
                if (destinationRule.OfficeHoursDestination.Internal?.Equals(removedDN) ?? false)
                {
                    // The edit is made on a fresh DestinationStruct copied from the current
                    // destination and then assigned back, so the change reaches the rule through
                    // its property setter.
                    var destination = new DestinationStruct();
                    destination.CopyFrom(destinationRule.OfficeHoursDestination);
                    destination.RemoveFixDestination(redirectToDN);
                    destinationRule.OfficeHoursDestination = destination;
                    rv = true;
                }

                // The out-of-office destination is checked separately. One rule can need both of
                // its destinations redirected.
                if (destinationRule.OutOfOfficeHoursDestination.Internal?.Equals(removedDN) ?? false)
                {
                    var destination = new DestinationStruct();
                    destination.CopyFrom(destinationRule.OutOfOfficeHoursDestination);
                    destination.RemoveFixDestination(redirectToDN);
                    destinationRule.OutOfOfficeHoursDestination = destination;
                    rv = true;
                }
            }

            return rv;
        }

        private static bool RemoveFix(Queue queue, DN removedDN, DN redirectToDN)
        {
            bool rv = false;
            // A no-answer forward to the removed DN is redirected to the operator's DN.
            if (queue.ForwardNoAnswer.Internal?.Equals(removedDN) ?? false)
            {
                queue.ForwardNoAnswer.RemoveFixDestination(redirectToDN);
                rv = true;
            }

            // Agents are not redirected: any agent entry pointing at the removed DN is dropped
            // from the agent list.
            if (queue.QueueAgents.Any(
                x => x.DN?.Equals(removedDN) ?? false))
            {
                queue.QueueAgents = queue.QueueAgents.Where(
                    x => !(x.DN?.Equals(removedDN) ?? false)).ToArray();
                rv = true;
            }

            return rv;
        }

        private static bool RemoveFix(RingGroup rg, DN removedDN, DN redirectToDN)
        {
            bool rv = false;
            if (rg.ForwardNoAnswer.Internal?.Equals(removedDN) ?? false)
            {
                rg.ForwardNoAnswer.RemoveFixDestination(redirectToDN);
                rv = true;
            }

            // As with queue agents, a removed ring group member is simply taken out of the list
            // and not replaced by the operator.
            if (rg.Members.Contains(removedDN))
            {
                rg.Members = rg.Members.Where(
                    x => !x.Equals(removedDN)).ToArray();
                rv = true;
            }

            return rv;
        }

        private static bool RemoveFix(IVR ivr, DN removedDN, DN redirectToDN)
        {
            bool rv = false;
            // The IVR timeout target and each key forward pointing at the removed DN are replaced
            // by the operator DN itself, with no change of destination type.
            if (ivr.TimeoutForwardDN?.Equals(removedDN) ?? false)
            {
                ivr.TimeoutForwardDN = redirectToDN;
                rv = true;
            }

            foreach (var forward in ivr.Forwards)
            {
                if (forward.ForwardDN?.Equals(removedDN) ?? false)
                {
                    forward.ForwardDN = redirectToDN;
                    rv = true;
                }
            }

            // The invalid-key forward is stored as a number and not as a DN, so it is compared and
            // rewritten by number.
            if (removedDN.Number == ivr.GetInvalidKeyForwardDn())
            {
                ivr.SetInvalidKeyForwardDn(redirectToDN?.Number ?? string.Empty);
                rv = true;
            }

            return rv;
        }

        /// <summary>
        /// Returns true if the user is allowed to change the global parameters.
        /// </summary>
        /// <param name="ps">Phone system.</param>
        /// <returns>True if user can change the global parameters, false otherwise.</returns>
        [Obsolete("Is always true")]
        public static bool GetAllowChangeGlobalParams(this IPhoneSystem ps)
        {
            return true;
        }

        /// <summary>
        /// Gets the addresses to be notified for SMTP errors
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static string GetNotifyEmailAddresses(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.EmailErrorCodes);
        }

        /// <summary>
        /// Sets the addresses to be notified for SMTP errors
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="addresses"></param>
        public static void SetNotifyEmailAddresses(this IPhoneSystem ps, string addresses)
        {
            ps.SetParameter(ParameterDefinitions.EmailErrorCodes, addresses);
        }

        /// <summary>
        /// Gets the boolean value specifying whether or not the notifications will be sent
        /// when system services (Backend, EMScheduler, WebManager) are down 
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static bool GetNotifyServiceStopped(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.NotifyServicesDown);
        }

        /// <summary>
        /// Sets the boolean value specifying whether or not the notifications will be sent
        /// when system services (Backend, EMScheduler, WebManager) are down
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="enabled"></param>
        public static void SetNotifyServiceStopped(this IPhoneSystem ps, bool enabled)
        {
            ps.SetParameter(ParameterDefinitions.NotifyServicesDown, enabled);
        }

        /// <summary>
        /// Gets the boolean value specifying whether or not the notifications will be sent
        /// when a scheduled backup completes successfully
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static bool GetNotifySuccessScheduledBackup(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.NotifySuccessScheduledBackup);
        }

        /// <summary>
        /// Sets the boolean value specifying whether or not the notifications will be sent
        /// when a scheduled backup completes successfully
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="enabled"></param>
        public static void SetNotifySuccessScheduledBackup(this IPhoneSystem ps, bool enabled)
        {
            ps.SetParameter(ParameterDefinitions.NotifySuccessScheduledBackup, enabled);
        }

        /// <summary>
        /// Gets all possible fields of call to be exported via cdr
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static string[] GetCDRPossibleFields(this IPhoneSystem ps)
        {
            // A fixed list of CDR field names. It does not depend on the phone system, and a new
            // array is returned on each call.
            return new[] { "historyid", "callid", "duration", "time-start", "time-answered", "time-end",
                "reason-terminated", "from-no", "to-no", "from-dn", "to-dn", "dial-no", "reason-changed",
                "final-number", "final-dn", "bill-rate", "bill-cost", "bill-name", "chain", "from-type", "to-type",
                "final-type", "from-dispname", "to-dispname", "final-dispname", "bill-code", "missed-queue-calls"};
        }

        public static string GetCDRAddress(this IPhoneSystem ps)
        {
            // Reads the stored "address:port" pair. If it cannot be parsed as an endpoint, the
            // address falls back to 127.0.0.1. IPEndPoint parsing accepts bracketed IPv6, so
            // "[::1]:5000" returns "::1" without brackets.
            return !IPEndPoint.TryParse(CustomProperties.GetCDRAddressPort(ps), out var cdrAddressPort) ? "127.0.0.1" : cdrAddressPort.Address.ToString();
        }

        public static int GetCDRPort(this IPhoneSystem ps)
        {
            var parts = CustomProperties.GetCDRAddressPort(ps).Split(':');
            return parts.Length >= 2 && !string.IsNullOrEmpty(parts[^1]) && int.TryParse(parts[^1], out var result) ? result : 3000;
        }

        public static void SetCDRAddress(this IPhoneSystem ps, string address)
        {
            // IPv6 addresses are wrapped in brackets so that the stored pair can still be split
            // back into address and port by the two getters above.
            if (System.Net.IPAddress.TryParse(address, out var ip) && (ip != null && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6))
            {
                address = "[" + address + "]";
            }
            // The current port is read first and kept, so changing only the address leaves the
            // port as it was.
            CustomProperties.SetCDRAddressPort(ps, $"{address}:{GetCDRPort(ps)}");
        }

        public static void SetCDRPort(this IPhoneSystem ps, int port)
        {
            string address = GetCDRAddress(ps);
            if (System.Net.IPAddress.TryParse(address, out var ip) && (ip != null && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6))
            {
                address = "[" + address + "]";
            }
            CustomProperties.SetCDRAddressPort(ps, $"{address}:{port}");            
        }

        private static readonly EnumValueParameterObj<TypeOfCDRLog> CDRLogType = new("CDR_LOGGING_STYLE", "How call records are written", TypeOfCDRLog.SingleFileForAllCalls);
        private static readonly IntParameterObj CDRLogSize = new("CDR_LOGGING_FILESIZE", "Size of a call record file", 0);
        private static readonly StringParameterObj CDRString = new("CDR_STRING", "Fields of a call record", string.Empty);
        private static readonly BoolParameterObj RemoveCommaDelimitersFromCdrString = new("CDR_REMOVE_COMMA_DELIMITERS", "Remove commas from the call record fields", false);
        private static readonly StringParameterObj ConferenceLogo = new("COMPANY_LOGO", "Logo file of the web meetings", string.Empty);

        public static TypeOfCDRLog GetCDRLogType(this IPhoneSystem ps) => ps.GetParameter(CDRLogType);
        public static void SetCDRLogType(this IPhoneSystem ps, TypeOfCDRLog value) => ps.SetParameter(CDRLogType, value);
        public static int GetCDRLogSize(this IPhoneSystem ps) => ps.GetParameter(CDRLogSize);
        public static void SetCDRLogSize(this IPhoneSystem ps, int value) => ps.SetParameter(CDRLogSize, value);
        public static string GetCDRString(this IPhoneSystem ps) => ps.GetParameter(CDRString);
        public static void SetCDRString(this IPhoneSystem ps, string value) => ps.SetParameter(CDRString, value);
        public static bool GetRemoveCommaDelimitersFromCdrString(this IPhoneSystem ps) => ps.GetParameter(RemoveCommaDelimitersFromCdrString);
        public static void SetRemoveCommaDelimitersFromCdrString(this IPhoneSystem ps, bool value) => ps.SetParameter(RemoveCommaDelimitersFromCdrString, value);
        /// <summary>The conference place's number (CONFERENCEMAINNUMBER keeps the external numbers).</summary>
        public static string GetConferenceNumber(this IPhoneSystem ps)
        {
            using var place = ps.GetConferencePlaceExtensions().ExtractFirstOrDefault();
            return place?.Number;
        }

        /// <summary>Gives the conference place the number <paramref name="value"/>.</summary>
        public static void SetConferenceNumber(this IPhoneSystem ps, string value)
        {
            using var place = ps.GetConferencePlaceExtensions().ExtractFirstOrDefault();
            if (place == null) return;
            place.Number = value;
            place.Save();
        }
        public static void SetConferenceLogo(this IPhoneSystem ps, string value) => ps.SetParameter(ConferenceLogo, value);

        public static string[] GetCDMExchangeFolders(this IPhoneSystem ps)
        {
            var folders = ps.GetProperty(CustomProperties.PsCDMExchangeFolders);
            // An empty stored value gives an empty array rather than one empty folder name.
            if (folders == "")
            {
                return Array.Empty<string>();
            }

            // Each entry is trimmed of spaces and then of its quotes. For example, "\"Inbox\",
            // \"Sent\"" gives ["Inbox", "Sent"].
            return folders.Split(',').Select(x => x.Trim().Trim('"')).ToArray();
        }

        public static void SetCDMExchangeFolders(this IPhoneSystem ps, string[] folders)
        {
            // Blank names are dropped and the rest are trimmed, quoted and comma-joined. For
            // example, ["Inbox", " ", " Sent "] is stored as "\"Inbox\",\"Sent\"".
            ps.SetProperty(CustomProperties.PsCDMExchangeFolders, string.Join(",",
                folders.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => "\"" + x.Trim() + "\"")));
        }

        public static string[] GetCDMPossibleExchangeEmailAddresses(this IPhoneSystem ps)
        {
            using var extensions = ps.GetExtensions().GetDisposer();
            return extensions
                .Where(x => !string.IsNullOrWhiteSpace(x.EmailAddress))
                .GroupBy(x => x.EmailAddress)
                .Select(x => x.Key + " (" + string.Join(", ", x.Select(y => y.Number)) + ")")
                .ToArray();
        }

        public static string[] GetCDMExchangeEmailAddresses(this IPhoneSystem ps)
        {
            var mails = ps.GetProperty(CustomProperties.PsCDMExchangeEmailAddresses);
            // An empty stored value returns no addresses, without querying extensions.
            if (mails.Length == 0)
            {
                return Array.Empty<string>();
            }

            // Manually split the mails string because some email addresses have a comma in the user name
            var parts = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < mails.Length; i++)
            {
                char c = mails[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }

                if (c == ',' && !inQuotes)
                {
                    parts.Add(sb.ToString().Trim());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(c);
                }
            }

            // Add the last email address
            parts.Add(sb.ToString().Trim());

            var possibleAddresses = ps.GetCDMPossibleExchangeEmailAddresses();
            // Each stored address is mapped to its current label, "address (numbers)". Addresses no
            // longer held by any extension match nothing and are dropped, so the result is always a
            // subset of the current labels.
            return parts.Select(x => possibleAddresses.FirstOrDefault(y => y.StartsWith(x + " (", StringComparison.Ordinal)))
                .Where(y => y != null).ToArray();
        }

        public static void SetCDMExchangeEmailAddresses(this IPhoneSystem ps, string[] emailAddresses)
        {
            var mails = new System.Text.StringBuilder();
            foreach (string address in emailAddresses)
            {
                mails.Append(address.Remove(address.IndexOf('(') - 1)).Append(',');
            }

            if (mails.Length > 0)
            {
                // Removes the trailing comma after the last address. An empty input stores an
                // empty string.
                mails.Length--;
            }
            ps.SetProperty(CustomProperties.PsCDMExchangeEmailAddresses, mails.ToString());
        }

        public static void CDMLdapReset(this IPhoneSystem ps)
        {
            // Only sets the reset flag to true. Acting on the flag and clearing it is left to
            // whatever reads this property.
            ps.SetProperty(CustomProperties.PsCDMLdapReset, true);
        }

        public static void CDMSQLReset(this IPhoneSystem ps)
        {
            ps.SetProperty(CustomProperties.PsCDMSQLReset, true);
        }

        public static string GetMailServer(this IPhoneSystem ps, bool enableSSL)
        {
            // With no server configured, the result is empty whatever the stored port is.
            var mailServer = ps.GetParameter(ParameterDefinitions.MailServer);
            if (string.IsNullOrEmpty(mailServer))
            {
                return string.Empty;
            }
            
            string mailPort = ps.GetParameter(ParameterDefinitions.MailPort);
            // The port is hidden when it is the usual one for the mode: 587 with SSL, 25 without.
            // For example, server smtp.x with port 587 and SSL gives "smtp.x", and port 465 gives
            // "smtp.x:465".
            if ((mailPort == "587" && enableSSL) || (mailPort == "25" && !enableSSL))
            {
                mailPort = "";
            }

            return mailServer + (mailPort != "" ? ":" + mailPort : "");
        }

        public static void SetMailServer(this IPhoneSystem ps, string server, bool enableSSL, IOMTransaction? saver = null)
        {
            // Parsing happens before either write, so a malformed port throws before the host or
            // the port is stored.
            var (host, port) = ParseMailServer(server, enableSSL);
            ps.SetParameter(ParameterDefinitions.MailServer, host, saver);
            ps.SetParameter(ParameterDefinitions.MailPort, port.ToString(), saver);
        }

        public static (string Host, int Port) ParseMailServer(this string server, bool enableSSL)
        {
            // Splits at the last colon, so "smtp.x:2525" gives ("smtp.x", 2525). Without a colon,
            // the port defaults to the well-known SMTP port for the mode, which is the reverse of
            // what GetMailServer hides.
            var colon = server.LastIndexOf(':');
            string host;
            string port;
            if (colon != -1)
            {
                host = server[..colon];
                port = server[(colon + 1)..];
            }
            else
            {
                host = server;
                port = enableSSL ? "587" : "25";
            }
            // int.Parse throws FormatException when the text after the colon is empty or
            // non-numeric, for example "smtp.x:".
            return (host, int.Parse(port));
        }

        public static string GetMailAddress(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.ReplyAddr);
        }

        public static void SetMailAddress(this IPhoneSystem ps, string address)
        {
            ps.SetParameter(ParameterDefinitions.ReplyAddr, address);
        }

        public static string GetMailUser(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.MailSvUser);
        }

        public static void SetMailUser(this IPhoneSystem ps, string user)
        {
            ps.SetParameter(ParameterDefinitions.MailSvUser, user);
        }

        public static string GetMailPassword(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.MailSvPass);
        }

        public static void SetMailPassword(this IPhoneSystem ps, string password)
        {
            ps.SetParameter(ParameterDefinitions.MailSvPass, password);
        }

        public static bool GetMailSSLEnabled(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.MailSrvTls);
        }

        public static void UpdateEmergencyNumbers(this IPhoneSystem ps)
        {
            using var stenant = ps.GetTenant();
            using var rules = ps.GetOutboundRules().GetDisposer();
            // Collects the prefixes of every outbound rule whose name starts with "EM_No_" into a
            // comma-joined list and stores it on the tenant. The list is written whole each time,
            // so deleted rules disappear from it. The change only persists through the tenant
            // Save.
            stenant.SetProperty(ParameterDefinitions.EmailEmergNo.Name, string.Join(",", rules.Where(x => x.Name.StartsWith("EM_No_", StringComparison.Ordinal)).Select(x => x.Prefix)));
            stenant.Save();
        }

        public static void SetMailSSLEnabled(this IPhoneSystem ps, bool enabled)
        {
            ps.SetParameter(ParameterDefinitions.MailSrvTls, enabled);
        }

        public static int GetMaxCountOfDids(this IPhoneSystem ps)
        {
            // A missing or non-numeric MAXNOOFDIDS value gives 20000.
            return !int.TryParse(ps.GetParameterValue("MAXNOOFDIDS"), out var result) ? 20000 : result;
        }

        internal static bool GetVMailDeleteOlderThanEnabled(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.VoicemailAutoDeleteEnabled);
        }

        internal static void SetVMailDeleteOlderThanEnabled(this IPhoneSystem ps, bool enabled)
        {
            ps.SetParameter(ParameterDefinitions.VoicemailAutoDeleteEnabled, enabled);
        }

        internal static string GetFailoverOptionsXML(this IPhoneSystem ps)
        {
            return ps.GetParameter(ParameterDefinitions.FailoverOptions);
        }

        internal static void SetFailoverOptionsXML(this IPhoneSystem ps, string xml)
        {
            ps.SetParameter(ParameterDefinitions.FailoverOptions, xml);
        }

        public static string GetFailoverScriptPath(this IPhoneSystem ps)
        {
            // The folder comes from the instance's application data path, and the phone system
            // argument is not used.
            return Path.Combine(PathUtils.GetAppDataInstancePath(), "Scripts");
        }

        public static string? UpdateConsoleRestrictions(this IPhoneSystem phoneSystem, bool accessRestricted, string[] ipWhiteList, bool accessRestrictedIsSetSeparetely = false)
        {
            // Both settings are written in one batch, so a failed commit leaves both unchanged.
            // The firewall entries below are only touched after a successful commit.
            using (IOMTransaction batch = phoneSystem.CreateBatch("ConsoleRestrictionsUpdate"))
            {
                CustomProperties.SetIpWhitelist(phoneSystem, ipWhiteList, batch);

                // When the caller sets the restricted flag elsewhere, it is not written here. The
                // flag still decides below whether any whitelist is built.
                if (!accessRestrictedIsSetSeparetely)
                    CustomProperties.SetAccessRestricted(phoneSystem, accessRestricted, batch);

                string? error;
                using (var result = batch.Commit())
                {
                    error = result?.Explanation;
                }
                // A non-empty explanation from the commit is returned as the error, and the method
                // stops before changing the firewall.
                if (!string.IsNullOrEmpty(error))
                    return error;
            }

            // Without restriction the desired whitelist is empty, which makes the reconcile below
            // delete every manually added entry.
            var whitelist = accessRestricted ? ipWhiteList.Concat(LocalIpAddresses) : Array.Empty<string>();

            var newFirewallEntries = new List<BlackListEntry>();
            // Distinct removes exact duplicate strings. An entry that cannot be converted from
            // CIDR to an address and mask is skipped without error.
            foreach (var entry in whitelist.Distinct())
            {
                if (IpAddressFuncs.TryConvertCidrToIpMask(entry, out (System.Net.IPAddress, System.Net.IPAddress) bl))
                {
                    var blEntry = phoneSystem.CreateBlackListEntry();
                    blEntry.IPAddr = bl.Item1.ToString();
                    blEntry.BlockType = (int)BlockType.Whitelisted;
                    blEntry.Description = "Console Restriction added from Admin Console";
                    blEntry.AddedBy = ((int) BlackListAddedByValues.ManuallyAdded).ToString();
                    blEntry.ExpiresAt = BlackListConsts.WhitelistExpiresAt;
                    blEntry.IPMask = bl.Item2.ToString();
                    newFirewallEntries.Add(blEntry);
                }
            }

            // Only entries marked as manually added are compared, so entries added any other way
            // are never deleted here.
            using (var firewallEntries = phoneSystem.GetBlackListEntries().GetDisposer(x => x.AddedBy ==  ((int) BlackListAddedByValues.ManuallyAdded).ToString()))
            {
                // Entries that are present now but not wanted are deleted. Wanted entries that
                // already exist are not added again, so rerunning with the same input changes
                // nothing.
                var toDelete = firewallEntries.Except(newFirewallEntries, new BlackListEntryComparer()).ToArray();
                phoneSystem.DeleteBlackListEntries(toDelete);
                var toAdd = newFirewallEntries.Except(firewallEntries, new BlackListEntryComparer()).ToArray();
                phoneSystem.UpdateBlackListEntries(toAdd);
            }

            // Every successful update removes this parameter.
            phoneSystem.DeleteParameter(ParameterDefinitions.DisableIpV6ConsoleRestrictions);

            // Null means success. Only a commit failure returns text.
            return null;
        }
        
        public static void CheckHealth(this IPhoneSystem phoneSystem, bool unsupportedTrunks, bool unsupportedPhones)
        {
            // A three-state result: true is "OK", false is "Failed", and a missing value is "Not
            // checked".
            bool? firewallStatus = phoneSystem.GetParameterWithoutDefault(ParameterDefinitions.FirewallCheckResult);

            // The order of the three statuses is fixed as firewall, trunks, phones. For example,
            // an unchecked firewall, supported trunks and unsupported phones give ["Not checked",
            // "OK", "unsupported phones detected"].
            var statuses = new [] { firewallStatus != true ? (firewallStatus == false ? "Failed" : "Not checked") : "OK", unsupportedTrunks ? "unsupported trunks detected" : "OK", unsupportedPhones ? "unsupported phones detected" : "OK" };
            // One log event carrying all three statuses is written only when at least one is not
            // "OK". When everything is fine, nothing is logged.
            if (statuses.Any(status => status != "OK"))
            {
                phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 30039, statuses);
            }
        }

        /// <summary>
        /// Gets the prompts to be backed up/restored that are used by the phone system,
        /// its office holidays and its queues.
        /// </summary>
        /// <param name="ps"><see cref="IPhoneSystem"/>.</param>
        /// <returns>Return the enumerable.</returns>
        public static IEnumerable<UsedPrompt> GetUsedPrompts(this IPhoneSystem ps)
        {
            // Built in prompts.
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile), "MusicOnHold");
            // This is an iterator, so no parameter is read until the caller enumerates it. Each
            // prompt is paired with the label used for it in backups.
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile1), "MusicOnHold1");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile2), "MusicOnHold2");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile3), "MusicOnHold3");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile4), "MusicOnHold4");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile5), "MusicOnHold5");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile6), "MusicOnHold6");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile7), "MusicOnHold7");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile8), "MusicOnHold8");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldFile9), "MusicOnHold9");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.CallParkingMusicOnHold), "SPMusic");
            yield return new UsedPrompt(ps.GetParameter(ParameterDefinitions.MusicOnHoldConference), "ConferenceMusicOnHold");

            // The tenant and holidays stay open while the caller enumerates the holiday part. They
            // are disposed when enumeration finishes or the enumerator is disposed.
            using var tenant = ps.GetTenant();
            using var holidays = tenant.GetOfficeHolidays().GetDisposer();
            foreach (var holiday in holidays)
            {
                yield return new UsedPrompt(holiday.HolidayPrompt, holiday.Name);
            }

            // Each queue yields two prompts, its intro file and its on-hold file, both labelled
            // with the queue name.
            using var queues = ps.GetQueues().GetDisposer();
            foreach (var queue in queues)
            {
                yield return new UsedPrompt(queue.IntroFile, queue.Name);
                yield return new UsedPrompt(queue.OnHoldFile, queue.Name);
            }
        }
    }
}
