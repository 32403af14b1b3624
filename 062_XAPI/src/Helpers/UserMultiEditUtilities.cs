/*
 * Builds a combined bulk-edit view from several users' settings, then turns an edited view back
 * into one update model per user. For each setting, a value is kept only when every user has the
 * same value, and null marks a mixed value. Destinations that point at a user's own extension or
 * mobile are rewritten to shared markers before comparing, so such rules match across users; the
 * update path replaces the markers with each user's real number. Forwarding exceptions carry
 * position Ids from aggregation, and the update path uses those Ids to match edited rules back to
 * existing ones, so edits must reuse the Ids that aggregation produced.
 */
using System.Text.Json;
using System.Xml.Linq;
using XAPI.Models;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace XAPI.Helpers
{
    static class UserMultiEditUtilities
    {
        /// <summary>
        /// The array order matters twice: profiles are built and returned in this order, and a
        /// Profile BLF stores a profile as its index here (for example "Away" is "1").
        /// </summary>
        private static readonly string[] ProfileNamesSortedForBlf = ["Available", "Away", "Out of office", "Custom 1", "Custom 2"];
        /// <summary>
        /// Marker written into a destination's Number when it equals the user's own extension
        /// number; BuildMultiUpdateDestination swaps it back to each user's number.
        /// </summary>
        private const string AggregatedUserNumber = "AGGREGATED_USER_NUMBER";
        /// <summary>
        /// Marker written into External for a mobile or external destination that equals the user's
        /// own mobile; swapped back per user on update.
        /// </summary>
        private const string AggregatedUserMobile = "AGGREGATED_USER_MOBILE";

        /// <summary>
        /// Mobile gets the marker only when every user has a mobile, and is empty otherwise. Each
        /// plain field goes through AggregateMultiEditValue, so it is null when users differ. The
        /// exception aggregation runs once because it feeds both the common list and the
        /// CanMoveForwardingExceptions flag.
        /// </summary>
        internal static XMultiEditUserData AggregateMultiEditUserData(XUser[] users)
        {
            var exceptions = AggregateMultiEditForwardingExceptions(users);
            return new XMultiEditUserData {
                DisplayNumbers = string.Join(", ", users.Select(user => user.Number)),
                Number = AggregatedUserNumber,
                Mobile = users.All(u => !string.IsNullOrEmpty(u.Mobile)) ? AggregatedUserMobile : string.Empty,
                CanMoveForwardingExceptions = exceptions.IsExceptionsEqual,
                VMEnabled = AggregateMultiEditValue(users, user => user.VMEnabled),
                PromptSet = AggregateMultiEditValue(users, user => user.PromptSet),
                VMPlayMsgDateTime = AggregateMultiEditValue(users, user => user.VMPlayMsgDateTime),
                VMEmailOptions = AggregateMultiEditValue(users, user => user.VMEmailOptions),
                VMPlayCallerID = AggregateMultiEditValue(users, user => user.VMPlayCallerID),
                VMDisablePinAuth = AggregateMultiEditValue(users, user => user.VMDisablePinAuth),
                GoogleSignInEnabled = AggregateMultiEditValue(users, user => user.GoogleSignInEnabled),
                MS365TeamsEnabled = AggregateMultiEditValue(users, user => user.MS365TeamsEnabled),
                MS365SignInEnabled = AggregateMultiEditValue(users, user => user.MS365SignInEnabled),
                MS365CalendarEnabled = AggregateMultiEditValue(users, user => user.MS365CalendarEnabled),
                MS365ContactsEnabled = AggregateMultiEditValue(users, user => user.MS365ContactsEnabled),
                GoogleCalendarEnabled = AggregateMultiEditValue(users, user => user.GoogleCalendarEnabled),
                GoogleContactsEnabled = AggregateMultiEditValue(users, user => user.GoogleContactsEnabled),
                AllowOwnRecordings = AggregateMultiEditValue(users, user => user.AllowOwnRecordings),
                Enabled = AggregateMultiEditValue(users, user => user.Enabled),
                Internal = AggregateMultiEditValue(users, user => user.Internal),
                MyPhoneHideForwardings = AggregateMultiEditValue(users, user => user.MyPhoneHideForwardings),
                MyPhoneShowRecordings = AggregateMultiEditValue(users, user => user.MyPhoneShowRecordings),
                MyPhoneAllowDeleteRecordings = AggregateMultiEditValue(users, user => user.MyPhoneAllowDeleteRecordings),
                RecordCalls = AggregateMultiEditValue(users, user => user.RecordCalls),
                RecordExternalCallsOnly = AggregateMultiEditValue(users, user => user.RecordExternalCallsOnly),
                RecordEmailNotify = AggregateMultiEditValue(users, user => user.RecordEmailNotify),
                HideInPhonebook = AggregateMultiEditValue(users, user => user.HideInPhonebook),
                PinProtected = AggregateMultiEditValue(users, user => user.PinProtected),
                PinProtectTimeout = AggregateMultiEditValue(users, user => user.PinProtectTimeout),
                CallScreening = AggregateMultiEditValue(users, user => user.CallScreening),
                AllowLanOnly = AggregateMultiEditValue(users, user => user.AllowLanOnly),
                SendEmailMissedCalls = AggregateMultiEditValue(users, user => user.SendEmailMissedCalls),
                EnableHotdesking = AggregateMultiEditValue(users, user => user.EnableHotdesking),
                PbxDeliversAudio = AggregateMultiEditValue(users, user => user.PbxDeliversAudio),
                SRTPMode = AggregateMultiEditValue(users, user => user.SRTPMode),
                EmergencyLocationId = AggregateMultiEditValue(users, user => user.EmergencyLocationId),
                EmergencyAdditionalInfo = AggregateMultiEditValue(users, user => user.EmergencyAdditionalInfo),
                TranscriptionMode = AggregateMultiEditValue(users, user => user.TranscriptionMode),
                Groups = AggregateGroups(users),
                Greetings = AggregateMultiEditGreetings(users),
                ForwardingExceptions = exceptions.Exceptions,
                ForwardingProfiles = AggregateMultiEditForwardingProfiles(users),
                Blfs = AggregateMultiEditBlfs(users),
            };
        }

        /// <summary>
        /// Returns the exceptions that all users share (compared after marker rewriting) and
        /// whether every user has exactly that list in the same order. If any user has none, the
        /// common list is empty, and the flag is true only when nobody has any.
        /// </summary>
        internal static (XExtensionRule[] Exceptions, bool IsExceptionsEqual) AggregateMultiEditForwardingExceptions(XUser[] users)
        {
            // null or empty === empty

            if (users.Any(u => u.ForwardingExceptions is null or { Length: 0 }))
            {
                // if one of the users has no exceptions, then common exceptions will be nothing
                return ([], users.All(u => u.ForwardingExceptions is null or { Length: 0 }));
            }
            // Each user's rules are rewritten with PrepareForMultiEditAggregation. A rule to user
            // 101's own extension and a rule to user 102's own extension then both carry the
            // number marker and compare equal.
            var userToInternalExceptionMapping = users
                .Select(u => u.ForwardingExceptions!.Select(rule => PrepareForMultiEditAggregation(u, rule))
                    .ToArray())
                .ToArray();
            var first = userToInternalExceptionMapping.First();
            var others = userToInternalExceptionMapping.Skip(1).ToArray();
            // Intersection driven by the first user's list: a rule is kept when it appears by
            // content in every other list. Order and duplicates follow the first user. Example:
            // 101 has [A, B] and 102 has [A]; the result is [A].
            var exceptions = first
                .Where(rule => others.All(list => IsExceptionInList(rule, list)))
                .ToArray();
            // True only when each user's list has the common length and matches it position by
            // position. In the [A, B] versus [A] example, 101 has length 2 against 1, so the
            // result is false.
            bool isAllEqual = userToInternalExceptionMapping.All(userExceptions =>
                userExceptions.Length == exceptions.Length &&
                !userExceptions.Where((t, i) => !AreEqualByContent(exceptions[i], t)).Any());
            // Ids become positions 0..n-1 in the common list. BuildMultiUpdateFwdExceptions
            // matches a user's existing rule to its edited form through these Ids. The equality
            // checks above ignore Id, so assigning it afterwards does not change their results.
            for (int i = 0; i < exceptions.Length; ++i)
            {
                exceptions[i].Id = i;
            }
            return (exceptions, isAllEqual);
        }

        private static bool IsExceptionInList(XExtensionRule rule, IEnumerable<XExtensionRule> list)
        {
            return list.Any(other => AreEqualByContent(rule, other));
        }

        /// <summary>
        /// Content equality ignores Id. It compares caller id, hours and the destination.
        /// </summary>
        private static bool AreEqualByContent(XExtensionRule rule, XExtensionRule other)
        {
            return
                rule.CallerId == other.CallerId &&
                rule.Hours == other.Hours &&
                AreEqual(rule.Destination, other.Destination);
        }

        /// <summary>
        /// Two null destinations are equal, and null versus non-null is not. External and Number
        /// treat null and empty as the same. Name and Type are not compared.
        /// </summary>
        private static bool AreEqual(XDestination? a, XDestination? b)
        {
            if (a == null && b == null)
            {
                return true;
            }

            if (a != null && b != null)
            {
                return a.To == b.To &&
                       (a.External ?? string.Empty) == (b.External ?? string.Empty) &&
                       (a.Number ?? string.Empty) == (b.Number ?? string.Empty);
            }

            return false;
        }

        /// <summary>
        /// A null destination is returned as is. Only a destination equal to this user's own number
        /// or mobile gets a marker; any other destination is returned unchanged.
        /// </summary>
        private static XDestination PrepareForMultiEditAggregation(XUser user, XDestination? destination)
        {
            switch (destination?.To)
            {
                case DestinationType.ExtensionNumber
                    when !string.IsNullOrEmpty(user.Number) && destination.Number == user.Number:
                    {
                        return destination with {
                            Number = AggregatedUserNumber,
                        };
                    }
                // Mobile and ExternalNumber destinations share one check against the user's
                // mobile, so both kinds get the same marker.
                case DestinationType.Mobile or DestinationType.ExternalNumber
                    when !string.IsNullOrEmpty(user.Mobile) && destination.External == user.Mobile:
                    {
                        return destination with {
                            External = AggregatedUserMobile,
                        };
                    }
            }

            return destination;
        }

        private static XExtensionRule PrepareForMultiEditAggregation(XUser user, XExtensionRule rule)
        {
            return rule with {
                Destination = PrepareForMultiEditAggregation(user, rule.Destination),
            };
        }

        /// <summary>
        /// Rewrites every destination of both routings with the user's markers. A missing routing
        /// stays null.
        /// </summary>
        private static XForwardingProfile PrepareForMultiEditAggregation(XUser user, XForwardingProfile profile)
        {
            return profile with {
                AvailableRoute = profile.AvailableRoute is not null ? profile.AvailableRoute with {
                    BusyInternal = PrepareForMultiEditAggregation(user, profile.AvailableRoute.BusyInternal),
                    BusyExternal = PrepareForMultiEditAggregation(user, profile.AvailableRoute.BusyExternal),
                    NoAnswerInternal = PrepareForMultiEditAggregation(user, profile.AvailableRoute.NoAnswerInternal),
                    NoAnswerExternal = PrepareForMultiEditAggregation(user, profile.AvailableRoute.NoAnswerExternal),
                    NotRegisteredInternal = PrepareForMultiEditAggregation(user, profile.AvailableRoute.NotRegisteredInternal),
                    NotRegisteredExternal = PrepareForMultiEditAggregation(user, profile.AvailableRoute.NotRegisteredExternal),
                } : null,
                AwayRoute = profile.AwayRoute is not null ? profile.AwayRoute with {
                    Internal = PrepareForMultiEditAggregation(user, profile.AwayRoute.Internal),
                    External = PrepareForMultiEditAggregation(user, profile.AwayRoute.External),
                } : null,
            };
        }

        /// <summary>
        /// Buckets every user's profiles by name into the five fixed slots. A profile name outside
        /// ProfileNamesSortedForBlf has no key, so the dictionary lookup throws. A slot that no
        /// user fills aggregates to all nulls.
        /// </summary>
        private static XForwardingProfile[] AggregateMultiEditForwardingProfiles(XUser[] users)
        {
            var profiles = ProfileNamesSortedForBlf.ToDictionary(name => name, _ => new List<XForwardingProfile>());

            foreach (var user in users)
            {
                foreach (var profile in user.ForwardingProfiles)
                {
                    profiles[profile.Name].Add(PrepareForMultiEditAggregation(user, profile));
                }
            }

            // Each field is the common value across the users that have this profile, otherwise
            // null. The first two scalar fields use the string overload and the rest use the
            // nullable struct overload.
            return ProfileNamesSortedForBlf.Select(name =>
            {
                var userProfiles = profiles[name];
                var profile = new XForwardingProfile {
                    Name = name,
                    CustomMessage = AggregateMultiEditValue(userProfiles, p => p.CustomMessage),
                    CustomName = AggregateMultiEditValue(userProfiles, p => p.CustomName),
                    BlockPushCalls = AggregateMultiEditValue(userProfiles, p => p.BlockPushCalls),
                    RingMyMobile = AggregateMultiEditValue(userProfiles, p => p.RingMyMobile),
                    AcceptMultipleCalls = AggregateMultiEditValue(userProfiles, p => p.AcceptMultipleCalls),
                    NoAnswerTimeout = AggregateMultiEditValue(userProfiles, p => p.NoAnswerTimeout),
                    DisableRingGroupCalls = AggregateMultiEditValue(userProfiles, p => p.DisableRingGroupCalls),
                    OfficeHoursAutoQueueLogOut = AggregateMultiEditValue(userProfiles, p => p.OfficeHoursAutoQueueLogOut),
                };
                // Available and Custom 1 carry available routing (busy, no answer, not
                // registered). The other three profiles carry away routing only.
                if (name is "Available" or "Custom 1")
                {
                    profile.AvailableRoute = new XAvailableRouting {
                        BusyAllCalls = AggregateMultiEditValue(userProfiles, p => p.AvailableRoute?.BusyAllCalls),
                        NoAnswerAllCalls = AggregateMultiEditValue(userProfiles, p => p.AvailableRoute?.NoAnswerAllCalls),
                        NotRegisteredAllCalls = AggregateMultiEditValue(userProfiles, p => p.AvailableRoute?.NotRegisteredAllCalls),
                        BusyExternal = AggregateMultiEditDestination(userProfiles, p => p.AvailableRoute?.BusyExternal),
                        BusyInternal = AggregateMultiEditDestination(userProfiles, p => p.AvailableRoute?.BusyInternal),
                        NoAnswerExternal = AggregateMultiEditDestination(userProfiles, p => p.AvailableRoute?.NoAnswerExternal),
                        NoAnswerInternal = AggregateMultiEditDestination(userProfiles, p => p.AvailableRoute?.NoAnswerInternal),
                        NotRegisteredExternal = AggregateMultiEditDestination(userProfiles, p => p.AvailableRoute?.NotRegisteredExternal),
                        NotRegisteredInternal = AggregateMultiEditDestination(userProfiles, p => p.AvailableRoute?.NotRegisteredInternal),
                    };
                }
                else
                {
                    profile.AwayRoute = new XAwayRouting {
                        External = AggregateMultiEditDestination(userProfiles, p => p.AwayRoute?.External),
                        Internal = AggregateMultiEditDestination(userProfiles, p => p.AwayRoute?.Internal),
                        AllHoursExternal = AggregateMultiEditValue(userProfiles, p => p.AwayRoute?.AllHoursExternal),
                        AllHoursInternal = AggregateMultiEditValue(userProfiles, p => p.AwayRoute?.AllHoursInternal),
                    };
                }
                return profile;
            }).ToArray();
        }

        /// <summary>
        /// Returns one entry per group that any user belongs to. GroupRights comes from the first
        /// occurrence. RoleName is "observers" if any selected user is missing from the group, has
        /// no role, or is an observer; otherwise it is "users".
        /// </summary>
        private static XUserGroup[] AggregateGroups(XUser[] users)
        {
            return users.SelectMany(user => user.Groups)
                .GroupBy(g => g.GroupId!.Value)
                .Select(pair =>
                {
                    var groupId = pair.Key;

                    return new XUserGroup {
                        GroupId = groupId,
                        GroupRights = pair.First().GroupRights,
                        Rights = new XRights {
                            RoleName = users.Any(u => u.GetUserGroup(groupId)?.Rights?.RoleName is null or "observers") ? "observers" : "users",
                            ShowMyCalls = AggregateMultiEditValue<XUser, bool>(users, u => u.GetUserGroup(groupId) is {} userGroup && (userGroup.Rights?.ShowMyCalls ?? userGroup.GroupRights?.ShowMyCalls ?? false)),
                            CanSeeGroupMembers = AggregateMultiEditValue<XUser, bool>(users, u => u.GetUserGroup(groupId) is {} userGroup && (userGroup.Rights?.CanSeeGroupMembers ?? userGroup.GroupRights?.CanSeeGroupMembers ?? false)),
                            CanSeeGroupCalls = AggregateMultiEditValue<XUser, bool>(users, u => u.GetUserGroup(groupId) is {} userGroup && (userGroup.Rights?.CanSeeGroupCalls ?? userGroup.GroupRights?.CanSeeGroupCalls ?? false)),
                            PerformOperations = AggregateMultiEditValue<XUser, bool>(users, u => u.GetUserGroup(groupId) is {} userGroup && (userGroup.Rights?.PerformOperations ?? userGroup.GroupRights?.PerformOperations ?? false)),
                            CanBargeIn = AggregateMultiEditValue<XUser, bool>(users, u => u.GetUserGroup(groupId) is {} userGroup && (userGroup.Rights?.CanBargeIn ?? userGroup.GroupRights?.CanBargeIn ?? false)),
                        },
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// Produces the JSON text for the combined phone key layout. It has one item per key
        /// position from 1 up to the highest position any user has, and a position a user lacks
        /// counts as type None with an empty value.
        /// </summary>
        private static string AggregateMultiEditBlfs(XUser[] users)
        {
            var blfs = users.Aggregate(
                new Dictionary<XUser, Dictionary<string, BLF>>(),
                (result, user) =>
                {
                    result[user] = XmlToBlfs(user.Blfs);
                    return result;
                }
            );
            // Keys are position strings, so they are parsed to find the highest position. Users
            // whose BLF XML is empty or fails to parse add 0.
            int blfsCount = blfs.Values.Aggregate(0, (result, blfDict) => Math.Max(blfDict.Keys.Count > 0 ? blfDict.Keys.Max(int.Parse) : 0, result));
            var blfJsonStructure = new List<BlfJsonItem>();
            for (int i = 0; i < blfsCount; ++i)
            {
                // Positions are 1-based strings, matching the keys produced by XmlToBlfs.
                var number = (i + 1).ToString();

                var type = AggregateMultiEditValue(users, user => blfs[user].TryGetValue(number, out var blf) ? (BLFType?)blf.Type : BLFType.None);
                var value = AggregateMultiEditValue(users, user => blfs[user].TryGetValue(number, out var blf) ? blf.BLFValue.Split('\n').First() : string.Empty);
                var firstName = AggregateMultiEditValue(users, user => blfs[user].TryGetValue(number, out var blf) ? blf.BLFValue.Split('\n').Skip(1).FirstOrDefault() : string.Empty);
                var lastName = AggregateMultiEditValue(users, user => blfs[user].TryGetValue(number, out var blf) ? blf.BLFValue.Split('\n').Skip(2).FirstOrDefault() : string.Empty);
                var blfId = AggregateMultiEditValue(users, user => blfs[user].TryGetValue(number, out var blf) ? blf.BLFID : string.Empty);

                XPeer? peer = null;
                // A mixed (null) type matches no case, so value, names and peer pass through as
                // aggregated.
                switch (type)
                {
                    case BLFType.Profile:
                        // Profile keys store a profile index. Example: every user has "1", so the
                        // output value is "Away".
                        value = string.IsNullOrEmpty(value) ? null : GetProfileName(value);
                        break;
                    case BLFType.Paging:
                        // Paging keys are described by their BLF id, so the id replaces the value.
                        value = blfId;
                        break;
                    case BLFType.AgentConsole or BLFType.PickUp or BLFType.SpeedDial:
                        if (!string.IsNullOrEmpty(value))
                        {
                            peer = new XPeer {
                                Number = value,
                            };
                            // "-1" means the key has no linked id, so the peer gets an Id only
                            // from a real numeric id.
                            if (!string.IsNullOrEmpty(blfId) && blfId != "-1" && int.TryParse(blfId, out var id))
                            {
                                peer.Id = id;
                            }
                        }
                        break;
                }
                blfJsonStructure.Add(new BlfJsonItem(type, value, firstName, lastName, peer, number));
            }

            // Default serializer options, so the JSON property names are exactly the BlfJson and
            // BlfJsonItem parameter names, which BuildMultiUpdateBlfs reads back.
            return JsonSerializer.Serialize(new BlfJson(blfJsonStructure));
        }

        /// <summary>
        /// An empty input or any parse failure yields an empty dictionary, so callers treat such a
        /// user as having no keys.
        /// </summary>
        private static Dictionary<string, BLF> XmlToBlfs(string blfXml)
        {
            var blfDict = new Dictionary<string, BLF>();
            if (!string.IsNullOrEmpty(blfXml))
            {
                try
                {
                    SOLLAVEX.Configuration.Templates.LocalPhoneDevice.XmlToBlfs(GenericUtilsNet.SafeXDocument.Parse(blfXml), blfDict);
                }
                catch
                {
                    //ignored
                }
            }
            return blfDict;
        }

        /// <summary>
        /// Creates a document whose root is PhoneDevice and lets the templates library write the
        /// keys into it. The result is unformatted XML text.
        /// </summary>
        private static string BlfsToXml(Dictionary<string, BLF> blfs)
        {
            var document = new XDocument();
            var sollavexPhone = new XElement("PhoneDevice");
            document.Add(sollavexPhone);
            SOLLAVEX.Configuration.Templates.LocalPhoneDevice.BlfsToXml(blfs, document);
            return document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns null if any item has no destination. Otherwise it builds a destination whose To,
        /// Type, Number and External each keep the shared value or become null when users differ.
        /// Name is not carried over.
        /// </summary>
        private static XDestination? AggregateMultiEditDestination<T>(IEnumerable<T> items, Func<T, XDestination?> getValue) where T : class
        {
            var values = items
                .Select(item => item is not null ? getValue(item) : null)
                .Distinct()
                .ToArray();
            if (values.Contains(null))
                return null;
            return new XDestination {
                External = AggregateMultiEditValue(values, dest => dest!.External),
                Number = AggregateMultiEditValue(values, dest => dest!.Number),
                To = AggregateMultiEditValue(values, dest => dest!.To),
                Type = AggregateMultiEditValue(values, dest => dest!.Type),
            };
        }

        /// <summary>
        /// One greeting per profile type. A user without a greeting of that type contributes an
        /// empty string, so the filename is empty when nobody has one and null when only some users
        /// have one or their files differ.
        /// </summary>
        private static XGreeting[]? AggregateMultiEditGreetings(XUser[] users)
        {
            return Enum.GetValues<ConfigurationManagementModel.ProfileType>()
                .Select(type => new XGreeting {
                    Type = type,
                    Filename = AggregateMultiEditValue(users, user => user.Greetings?.FirstOrDefault(g => g.Type == type)?.Filename ?? string.Empty),
                })
                .ToArray();
        }

        /// <summary>
        /// Returns the single distinct value, or null when values differ or there are no items. A
        /// null item contributes null, which also counts as a distinct value. Example: true, true,
        /// false gives null.
        /// </summary>
        private static TV? AggregateMultiEditValue<T, TV>(IEnumerable<T> items, Func<T, TV?> getValue)
            where T : class
            where TV : struct
        {
            var values = items
                .Select(item => item is not null ? getValue(item) : default)
                .Distinct()
                .ToArray();
            if (values.Length != 1)
                return default;
            return values[0];
        }

        /// <summary>
        /// String version with the same rule: one distinct value is returned; differing values or
        /// no items give null.
        /// </summary>
        private static string? AggregateMultiEditValue<T>(IEnumerable<T> items, Func<T, string?> getValue) where T : class
        {
            var values = items
                .Select(item => item is not null ? getValue(item) : null)
                .Distinct()
                .ToArray();
            if (values.Length != 1)
                return null;
            return values[0];
        }

        /// <summary>
        /// Turns a stored index back into a profile name. The input must be a number string.
        /// </summary>
        private static string GetProfileName(string blfProfileType) =>
            ProfileNamesSortedForBlf[int.Parse(blfProfileType)] ?? throw new ArgumentException("Invalid blf profile type " + blfProfileType);

        /// <summary>
        /// Builds the update for one user. Plain fields are copied straight from the bulk changes,
        /// so null values pass through. Greetings without a filename are dropped, and the
        /// sub-builders handle this user's exceptions, profiles, keys and groups.
        /// </summary>
        internal static XUser BuildMultiUpdateModel(XUser user, XMultiEditUserData changes, XExtensionRule[] commonExceptions, bool replaceFwdExceptionsFully)
        {
            return new XUser {
                VMEnabled = changes.VMEnabled,
                PromptSet = changes.PromptSet,
                VMPlayMsgDateTime = changes.VMPlayMsgDateTime,
                VMEmailOptions = changes.VMEmailOptions,
                VMPlayCallerID = changes.VMPlayCallerID,
                VMDisablePinAuth = changes.VMDisablePinAuth,
                GoogleSignInEnabled = changes.GoogleSignInEnabled,
                MS365TeamsEnabled = changes.MS365TeamsEnabled,
                MS365SignInEnabled = changes.MS365SignInEnabled,
                MS365CalendarEnabled = changes.MS365CalendarEnabled,
                MS365ContactsEnabled = changes.MS365ContactsEnabled,
                GoogleCalendarEnabled = changes.GoogleCalendarEnabled,
                GoogleContactsEnabled = changes.GoogleContactsEnabled,
                AllowOwnRecordings = changes.AllowOwnRecordings,
                Enabled = changes.Enabled,
                Internal = changes.Internal,
                MyPhoneHideForwardings = changes.MyPhoneHideForwardings,
                MyPhoneShowRecordings = changes.MyPhoneShowRecordings,
                MyPhoneAllowDeleteRecordings = changes.MyPhoneAllowDeleteRecordings,
                RecordCalls = changes.RecordCalls,
                RecordExternalCallsOnly = changes.RecordExternalCallsOnly,
                RecordEmailNotify = changes.RecordEmailNotify,
                HideInPhonebook = changes.HideInPhonebook,
                PinProtected = changes.PinProtected,
                PinProtectTimeout = changes.PinProtectTimeout,
                CallScreening = changes.CallScreening,
                AllowLanOnly = changes.AllowLanOnly,
                SendEmailMissedCalls = changes.SendEmailMissedCalls,
                EnableHotdesking = changes.EnableHotdesking,
                PbxDeliversAudio = changes.PbxDeliversAudio,
                SRTPMode = changes.SRTPMode,
                EmergencyLocationId = changes.EmergencyLocationId,
                EmergencyAdditionalInfo = changes.EmergencyAdditionalInfo,
                TranscriptionMode = changes.TranscriptionMode,
                Greetings = changes.Greetings?.Where(g => g.Filename is not null).ToArray(),
                ForwardingExceptions = BuildMultiUpdateFwdExceptions(user, changes, commonExceptions, replaceFwdExceptionsFully),
                ForwardingProfiles = BuildMultiUpdateFwdProfiles(user, changes),
                Blfs = BuildMultiUpdateBlfs(user, changes),
                Groups = BuildMultiUpdateUserGroups(user, changes),
            };
        }

        /// <summary>
        /// Null means exceptions are untouched. commonExceptions must be the list from
        /// AggregateMultiEditForwardingExceptions, whose Ids the edited list reuses.
        /// </summary>
        private static XExtensionRule[]? BuildMultiUpdateFwdExceptions(XUser user, XMultiEditUserData changes, XExtensionRule[] commonExceptions, bool replaceFully)
        {
            if (changes.ForwardingExceptions == null)
            {
                return null;
            }

            //we cannot use common exceptions to update forwarding exceptions
            //we can only add new exceptions from common exceptions
            //if any common exceptions do not exist we cannot update them anyway

            //store first all clean user exceptions after the changes, that are not general ones
            //they should be left unchanged
            //then add the general exceptions from changes.ForwardingExceptions
            //a general exception is one that would common for user BEFORE changes
            var generalExceptionBeforeChanges = commonExceptions.Select(e => BuildMultiUpdateFwdException(e, user)).ToArray();
            // Both lists get this user's real number and mobile in place of the markers. That lets
            // the user's raw rules compare by content with the common rules below.
            var generalExceptionAfterChanges = changes.ForwardingExceptions.Select(e => BuildMultiUpdateFwdException(e, user)).ToArray();

            List<XExtensionRule> newUserExceptionList = [];

            // When not replacing fully, existing rules keep their order. A rule that is not shared
            // stays. A shared rule is swapped for the edited rule with the same Id, or dropped
            // when no edited rule has that Id. Example: user has [A, C], common is [A with Id 0],
            // and the edit is [A2 with Id 0, D]; the result is [A2, C, D].
            if (!replaceFully)
            {
                // add the remaining user exceptions if the user are not replacing all of them
                foreach (var rule in user.ForwardingExceptions ?? [])
                {
                    XExtensionRule? ruleToAdd = null;
                    var ruleInPreviousWithoutId = generalExceptionBeforeChanges.FirstOrDefault(r => AreEqualByContent(rule, r));
                    if (ruleInPreviousWithoutId == null)
                    {
                        // It is an exception that is not common among the users involved (not general)
                        // We left unchanged
                        ruleToAdd = rule;
                    }
                    else if (ruleInPreviousWithoutId.Id != null)
                    {
                        // It is a common exception, we match using the Id
                        if (generalExceptionAfterChanges.SingleOrDefault(r => r.Id == ruleInPreviousWithoutId.Id) is { } matchedAfterChanges)
                        {
                            // The exception still common after changes is added back
                            var copy = matchedAfterChanges with
                            {
                                Id = null // Some clients don't use it, so better to remove to avoid confusion
                            };
                            ruleToAdd = copy;
                        }
                    }

                    // Content duplicates are skipped here, and again when edited rules are
                    // appended.
                    if (ruleToAdd != null && !IsExceptionInList(ruleToAdd, newUserExceptionList))
                    {
                        // Remove duplicates (duplicates can happen different rules are applied to more than one User edited)
                        newUserExceptionList.Add(ruleToAdd);
                    }
                }
            }

            // add all generalExceptions if any
            foreach (var rule in generalExceptionAfterChanges)
            {
                // Edited rules that are already present, such as A2 kept above, are skipped. New
                // rules are appended with Id cleared. With replaceFully the result is only this
                // list.
                if (!IsExceptionInList(rule, newUserExceptionList))
                {
                    newUserExceptionList.Add(rule with
                    {
                        Id = null // Some clients don't use it, so better to remove to avoid confusion
                    });
                }
            }

            return newUserExceptionList.ToArray();
        }

        /// <summary>
        /// With no original, a destination that has no To becomes a destination of type None.
        /// </summary>
        private static XExtensionRule BuildMultiUpdateFwdException(XExtensionRule exception, XUser user)
        {
            return exception with {
                Destination = BuildMultiUpdateDestination(null, exception.Destination, user),
            };
        }
        /// <summary>
        /// Returns all five profiles for the user. An existing profile object is updated in place
        /// rather than copied, and a missing one is created with only its name. Each non-null field
        /// in the change overrides; a profile with no change entry is returned unchanged. Duplicate
        /// names in either list make SingleOrDefault throw.
        /// </summary>
        private static XForwardingProfile[] BuildMultiUpdateFwdProfiles(XUser user, XMultiEditUserData changes)
        {
            return ProfileNamesSortedForBlf.Select(name =>
            {
                var original = user.ForwardingProfiles?.SingleOrDefault(p => p.Name == name);
                var results = original ?? new XForwardingProfile {
                    Name = name,
                };
                var changedProfile = changes.ForwardingProfiles?.SingleOrDefault(p => p.Name == name);
                bool isAvailableOrCustomOne = name is "Available" or "Custom 1";
                if (changedProfile is null) return results;
                if (changedProfile.CustomMessage is not null)
                {
                    results.CustomMessage = changedProfile.CustomMessage;
                }

                if (changedProfile.CustomName is not null)
                {
                    results.CustomName = changedProfile.CustomName;
                }

                if (changedProfile.BlockPushCalls.HasValue)
                {
                    results.BlockPushCalls = changedProfile.BlockPushCalls;
                }

                if (changedProfile.RingMyMobile.HasValue)
                {
                    results.RingMyMobile = changedProfile.RingMyMobile;
                }

                if (changedProfile.AcceptMultipleCalls.HasValue)
                {
                    results.AcceptMultipleCalls = changedProfile.AcceptMultipleCalls;
                }

                if (changedProfile.NoAnswerTimeout.HasValue)
                {
                    results.NoAnswerTimeout = changedProfile.NoAnswerTimeout;
                }

                if (changedProfile.DisableRingGroupCalls.HasValue)
                {
                    results.DisableRingGroupCalls = changedProfile.DisableRingGroupCalls;
                }

                if (changedProfile.OfficeHoursAutoQueueLogOut.HasValue)
                {
                    results.OfficeHoursAutoQueueLogOut = changedProfile.OfficeHoursAutoQueueLogOut;
                }

                if (isAvailableOrCustomOne)
                {
                    // Routing is created only when the change carries routing. Destinations are
                    // then merged one by one so markers resolve to this user.
                    if (changedProfile.AvailableRoute is {} routing)
                    {
                        results.AvailableRoute ??= new XAvailableRouting();
                        if (routing.BusyAllCalls.HasValue)
                        {
                            results.AvailableRoute.BusyAllCalls = routing.BusyAllCalls;
                        }
                        if (routing.NoAnswerAllCalls.HasValue)
                        {
                            results.AvailableRoute.NoAnswerAllCalls = routing.NoAnswerAllCalls;
                        }
                        if (routing.NotRegisteredAllCalls.HasValue)
                        {
                            results.AvailableRoute.NotRegisteredAllCalls = routing.NotRegisteredAllCalls;
                        }
                        results.AvailableRoute.BusyExternal = BuildMultiUpdateDestination(results.AvailableRoute.BusyExternal, routing.BusyExternal, user);
                        results.AvailableRoute.BusyInternal = BuildMultiUpdateDestination(results.AvailableRoute.BusyInternal, routing.BusyInternal, user);
                        results.AvailableRoute.NoAnswerExternal = BuildMultiUpdateDestination(results.AvailableRoute.NoAnswerExternal, routing.NoAnswerExternal, user);
                        results.AvailableRoute.NoAnswerInternal = BuildMultiUpdateDestination(results.AvailableRoute.NoAnswerInternal, routing.NoAnswerInternal, user);
                        results.AvailableRoute.NotRegisteredExternal = BuildMultiUpdateDestination(results.AvailableRoute.NotRegisteredExternal, routing.NotRegisteredExternal, user);
                        results.AvailableRoute.NotRegisteredInternal = BuildMultiUpdateDestination(results.AvailableRoute.NotRegisteredInternal, routing.NotRegisteredInternal, user);
                    }
                }
                else //away profiles
                {
                    // Away profiles merge only away routing, even when the change also sends
                    // available routing.
                    if (changedProfile.AwayRoute is {} routing)
                    {
                        results.AwayRoute ??= new XAwayRouting();
                        if (routing.AllHoursExternal.HasValue)
                        {
                            results.AwayRoute.AllHoursExternal = routing.AllHoursExternal;
                        }
                        if (routing.AllHoursInternal.HasValue)
                        {
                            results.AwayRoute.AllHoursInternal = routing.AllHoursInternal;
                        }
                        results.AwayRoute.External = BuildMultiUpdateDestination(results.AwayRoute.External, routing.External, user);
                        results.AwayRoute.Internal = BuildMultiUpdateDestination(results.AwayRoute.Internal, routing.Internal, user);
                    }
                }

                return results;
            }).ToArray();
        }

        /// <summary>
        /// A change with no To keeps the original destination, or gives type None if there is none.
        /// Otherwise To comes from the change, and each other field takes the change or the
        /// original. Example: Number is the number marker for user 102, so the result Number is
        /// "102".
        /// </summary>
        private static XDestination? BuildMultiUpdateDestination(XDestination? original, XDestination? changes, XUser user)
        {
            if (changes?.To is not { } type)
            {
                return original ?? new XDestination {
                    To = DestinationType.None,
                };
            }

            return new XDestination {
                To = changes.To,
                //calculate external for AggregatedUserMobile
                External = changes.External == AggregatedUserMobile ? user.Mobile : changes.External ?? original?.External,
                Number = changes.Number == AggregatedUserNumber ? user.Number : changes.Number ?? original?.Number,
                Name = changes.Name ?? original?.Name,
                Type = changes.Type ?? original?.Type,
            };
        }

        /// <summary>
        /// Null means keys are untouched. Unreadable JSON or a missing list also returns null, so
        /// the user's keys stay unchanged.
        /// </summary>
        private static string? BuildMultiUpdateBlfs(XUser user, XMultiEditUserData changes)
        {
            if (changes.Blfs == null)
            {
                return null;
            }

            BlfJsonItem?[]? blfItems;
            try
            {
                blfItems = JsonSerializer.Deserialize<BlfJson>(changes.Blfs)?.blfs?.ToArray();
            }
            catch
            {
                return null;
            }

            if (blfItems == null)
            {
                return null;
            }

            // The result is rebuilt from scratch: only listed items survive, up to 200 of them.
            // Item i is renumbered to position i+1, while item.number names its old position so
            // the existing key can be reused.
            var originalBlfs = XmlToBlfs(user.Blfs);
            var blfs = new Dictionary<string, BLF>();
            int count = Math.Min(blfItems.Length, 200);
            for (int i = 0; i < count; ++i)
            {
                var item = blfItems[i];
                var blfId = (i + 1).ToString();

                // A null item or type None leaves that position empty in the result.
                if (item is not null && item.type != BLFType.None)
                {
                    BLF? existingBlf = null;
                    var originalBlf = item.number is not null && originalBlfs.TryGetValue(item.number, out existingBlf) ? existingBlf : new BLF();

                    // A mixed type keeps the old key, moved to its new position. If no key
                    // existed, the position stays empty.
                    if (item.type is not {} type)
                    {
                        if (existingBlf is not null)
                        {
                            existingBlf.Number = blfId;
                            blfs.Add(blfId, existingBlf);
                        }
                        continue;
                    }

                    // blfChanged is true for a new key or a type switch. In those cases an empty
                    // value skips the position, because the existing value would not fit the new
                    // type.
                    var blfChanged = existingBlf is null || existingBlf.Type != item.type!.Value;

                    switch (type)
                    {
                        case BLFType.Profile:
                            if (!string.IsNullOrEmpty(item.value) && Array.IndexOf(ProfileNamesSortedForBlf, item.value) >= 0)
                            {
                                // Profile name back to its index. Example: "Custom 1" becomes "3".
                                originalBlf.BLFValue = Array.IndexOf(ProfileNamesSortedForBlf, item.value).ToString();
                            }
                            else if (blfChanged) continue;
                            originalBlf.BLFID = "-1";
                            break;
                        case BLFType.Paging:
                            if (!string.IsNullOrEmpty(item.value))
                            {
                                originalBlf.BLFID = item.value;
                            }
                            else if (blfChanged) continue;
                            // Paging keys are identified by BLFID, so the value is a fixed text.
                            originalBlf.BLFValue = "DEFINED BY ID";
                            break;
                        case BLFType.AgentConsole or BLFType.PickUp or BLFType.SpeedDial:
                            if (item.peer is {Number: not null })
                            {
                                originalBlf.BLFValue = item.peer.Number;
                                originalBlf.BLFID = item.peer.Id?.ToString() ?? "-1";
                            }
                            else if (blfChanged) continue;
                            break;
                        case BLFType.CallPressure:
                            originalBlf.BLFValue = string.Empty;
                            originalBlf.BLFID = "-1";
                            break;
                        case BLFType.Presence:
                            if (!string.IsNullOrEmpty(item.value))
                            {
                                // Each of number, first name and last name falls back to its
                                // existing line. The line ends are trimmed, so "105", "", "" is
                                // stored as "105".
                                var existing = originalBlf.BLFValue.Split('\n');
                                var number = item.value ?? existing.First();
                                var firstName = item.firstName ?? existing.Skip(1).FirstOrDefault() ?? string.Empty;
                                var lastName = item.lastName ?? existing.Skip(2).FirstOrDefault() ?? string.Empty;
                                originalBlf.BLFValue = string.Join('\n', [number, firstName, lastName]).TrimEnd();
                                originalBlf.BLFID = "-1";
                            }
                            else if (blfChanged) continue;
                            break;
                    }

                    // Types not handled above keep their existing value and only get type and
                    // position set.
                    originalBlf.Type = item.type!.Value;
                    originalBlf.Number = blfId;
                    blfs[blfId] = originalBlf;
                }
            }

            return BlfsToXml(blfs);
        }

        /// <summary>
        /// Null means groups are untouched. The user's own group objects are edited in place, and
        /// groups that are not in the changes are kept, unless the final filter removes them.
        /// </summary>
        private static XUserGroup[]? BuildMultiUpdateUserGroups(XUser user, XMultiEditUserData changes)
        {
            if (changes.Groups == null)
            {
                return null;
            }

            var originalUserGroups = user.Groups
                .ToDictionary(g => g.GroupId!.Value);

            foreach (var changedUserGroup in changes.Groups)
            {
                int groupId = changedUserGroup.GroupId!.Value;
                var changedRights = changedUserGroup.Rights;
                // A group the user is not in is added as an observer with empty defaults, so
                // rights set in the bulk edit can apply.
                if (!originalUserGroups.TryGetValue(groupId, out var originalUserGroup))
                {
                    originalUserGroup = new() {
                        GroupId = groupId,
                        GroupRights = new(),
                        Rights = new XRights { RoleName = "observers" },
                    };
                    originalUserGroups.Add(groupId, originalUserGroup);
                }
                originalUserGroup.Rights ??= new XRights();
                var observer = originalUserGroup.Rights.RoleName == "observers";
                // Presence is shown only for a non-observer who is not hidden from the phonebook.
                // The hidden flag comes from the change, then the user, then false, and is still
                // passed through GetRightsValue so a value equal to the group default becomes
                // null.
                var hideInPhonebook = changes.HideInPhonebook ?? user.HideInPhonebook ?? false;
                originalUserGroup.Rights.ShowMyPresence = GetRightsValue(originalUserGroup, new XRights { ShowMyPresence = !observer && !hideInPhonebook }, r => r.ShowMyPresence);
                originalUserGroup.Rights.ShowMyCalls = GetRightsValue(originalUserGroup, changedRights, r => r.ShowMyCalls);
                originalUserGroup.Rights.CanSeeGroupMembers = GetRightsValue(originalUserGroup, changedRights, r => r.CanSeeGroupMembers);
                // Group calls are set only when the member can effectively see group members (own
                // value, then group default, then false); otherwise the value is cleared to null.
                originalUserGroup.Rights.CanSeeGroupCalls = originalUserGroup.Rights.CanSeeGroupMembers ?? originalUserGroup.GroupRights?.CanSeeGroupMembers ?? false ?
                    GetRightsValue(originalUserGroup, changedRights, r => r.CanSeeGroupCalls) :
                    null;
                originalUserGroup.Rights.CanBargeIn = GetRightsValue(originalUserGroup, changedRights, r => r.CanBargeIn);

                // One PerformOperations choice also sets intercom, parking and IVR, so these four
                // rights always end up equal.
                bool? performOperations = GetRightsValue(originalUserGroup, changedRights, r => r.PerformOperations);
                originalUserGroup.Rights.PerformOperations = performOperations;
                originalUserGroup.Rights.CanIntercom = performOperations;
                originalUserGroup.Rights.AllowParking = performOperations;
                originalUserGroup.Rights.AllowIVR = performOperations;
            }


            //remove observer groups that have all rights as null/false
            return originalUserGroups.Values
                .Where(g => g.Rights?.RoleName != "observers" ||
                            g.Rights.ShowMyCalls == true ||
                            g.Rights.CanSeeGroupMembers == true ||
                            g.Rights.CanBargeIn == true ||
                            g.Rights.PerformOperations == true ||
                            g.Rights.CanIntercom == true ||
                            g.Rights.AllowParking == true ||
                            g.Rights.AllowIVR == true)
                .ToArray();
        }

        /// <summary>
        /// A null change keeps the group's current own value. A value equal to the group default
        /// becomes null, so the default applies. A false for an observer also becomes null.
        /// Example: default CanBargeIn false, so a change to true gives true and a change to false
        /// gives null.
        /// </summary>
        private static bool? GetRightsValue(XUserGroup userGroup, XRights changes, Func<XRights, bool?> getValue)
        {
            var result = getValue(changes);
            if (result is null)
            {
                return userGroup.Rights is null ? null : getValue(userGroup.Rights);
            }

            if (userGroup.GroupRights is not null)
            {
                var defaultValue = getValue(userGroup.GroupRights);
                if (result == defaultValue)
                {
                    return null;
                }
            }

            if (result == false && userGroup.Rights?.RoleName == "observers")
                return null;

            return result;
        }

        /// <summary>
        /// Null when the user is not in the group. SingleOrDefault throws if the user lists the
        /// same group twice.
        /// </summary>
        internal static XUserGroup? GetUserGroup(this XUser user, int groupId)
        {
            return user.Groups.SingleOrDefault(g => g.GroupId == groupId);
        }

        /// <summary>
        /// The parameter names are the JSON keys in both directions. number is the key's position:
        /// the output position when aggregating, and the old position when updating.
        /// </summary>
        private record BlfJsonItem(BLFType? type, string? value, string? firstName, string? lastName, XPeer? peer, string? number);
        private record BlfJson(IEnumerable<BlfJsonItem?> blfs);
    }
}
