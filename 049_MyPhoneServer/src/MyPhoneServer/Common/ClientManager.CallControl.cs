/*
 * Turns client requests into call-control actions on the phone system and answers each with an
 * acknowledge or response message. Most handlers first resolve the requested local connection
 * through FindCallConnection with a required capability bit. When that returns null, they hand
 * back the acknowledge it filled in; otherwise they run the action through CallControlAPI.
 * Handlers that act as the user look up the user's DN with ObjectModel.InvokeOnDNType and map a
 * null result to ExtensionNotFound. CallAccessRights builds the capability mask a user holds on a
 * connection from the DN type, shared groups, licence and queue management. Exceptions are logged
 * and mapped to failure acknowledges rather than thrown to the caller.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using ProtoBuf;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;
using SOLLAVEX.Configuration.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ChatRecipientType = MyPhone.Notifications.ChatRecipientType;
using ChatMessage = MyPhone.Notifications.ChatMessage;
using ExtensionUtils;
using Queue = SOLLAVEX.Configuration.Queue;
using LoggerNet;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
        #region Access rights

        /// <summary>
        /// Returns the capability bits that the user identified by DNHash holds on connection ac,
        /// or 0 for no access. The bits always come from the connection state in CallStorage. The
        /// checks below only decide whether the user gets them, and may add CC_Drop when the user
        /// may manage a connected call. Any exception yields 0.
        /// </summary>
        private static int CallAccessRights(int DNHash, ActiveConnection ac)
        {
            try
            {
                // originalDn keeps the connection's own DN because dn may be replaced by the
                // OnBehalfOf DN further down, while the SpecialMenu/RoutePoint test for
                // manageCalls must still see the original type.
                var dn = ac.DN;

                var originalDn = dn;

                // Here the DN found by DNHash is the requesting user's own DN. The first of the
                // user's groups whose cumulative rights set allowIVR returns the full connection
                // capabilities; no group grants it means 0.
                if (dn is IVR)
                {
                    // Permission to use the call is determined by the permission to the IVR. Exclusively.
                    var ivr = ObjectModel.GetDNByHash(DNHash);
                    if (ivr != null)
                        foreach (var gm in ivr.GroupMembership)
                            if (gm.CumulativeRights.allowIVR ?? false)
                            {
                                var conn = CallStorage.GetCallState(ac.CallID)?.GetConnectionState(ac);
                                return conn?.Capabilities ?? 0;
                            }

                    return 0;
                }

                // Parked calls follow the same rule as IVR calls, using allowParking instead of
                // allowIVR.
                if (dn is ParkExtension)
                {
                    var park = ObjectModel.GetDNByHash(DNHash);
                    if (park != null)
                        foreach (var gm in park.GroupMembership)
                            if (gm.CumulativeRights.allowParking ?? false)
                            {
                                var conn = CallStorage.GetCallState(ac.CallID)?.GetConnectionState(ac);
                                return conn?.Capabilities ?? 0;
                            }

                    return 0;
                }

                // Queue calls are visible only when allQueues grants this user access to that
                // queue; no group comparison is done for them.
                if (dn is Queue queue)
                {
                    if (allQueues.HasAccess(queue, DNHash))
                    {
                        var connState = CallStorage.GetCallState(ac.CallID)?.GetConnectionState(ac);
                        return connState?.Capabilities ?? 0;
                    }

                    return 0;
                }

                if (dn is ExternalLine or SpecialMenu || dn is RoutePoint)
                {
                    // For external lines, special apps and route points, we use the attached extension's access rights
                    var source = ac.OnBehalfOf;
                    // Without an attached DN there is nobody whose rights can stand in for the
                    // line, so access is denied.
                    if (source != null)
                        dn = source;
                    else
                        return 0;
                }

                // Read once and reused by the group loop, the queue-manager fallback and the final
                // result; it is null when the call or connection is no longer stored.
                var connState2 = CallStorage.GetCallState(ac.CallID)?.GetConnectionState(ac);

                var extension = ObjectModel.GetDNByHash(DNHash);
                // A user whose DN cannot be found by hash has no rights at all.
                if (extension is null)
                    return 0;

                var isMe = extension.Equals(dn);
                // The `is` pattern binds tighter than &&, so this is (originalDn is SpecialMenu or
                // RoutePoint) && isMe && licensed: the extra drop right on one's own special menu
                // or route point call needs the full licence.
                bool manageCalls = originalDn is SpecialMenu or RoutePoint && isMe && License.AllFeaturesEnabled;

                if (!isMe)
                {
                    // Both dictionaries are keyed by group hash code, so intersecting their keys
                    // finds the groups that the call's DN and the user share. ToDictionary throws
                    // on a repeated key, which the outer catch turns into 0.
                    var myGroups = dn.GroupMembership.ToDictionary(x => x.Group.GetHashCode());
                    var itsGroups = extension.GroupMembership.ToDictionary(x => x.Group.GetHashCode());

                    // If either DN has no group memberships, this block is skipped and only the
                    // queue-manager fallback can still grant access.
                    if (myGroups.Count > 0 && itsGroups.Count > 0)
                    {
                        // Both are not in the all others group
                        if (connState2 is null)
                            return 0;

                        // For each groups of intersection apply rights
                        var group_ids = new HashSet<int>(myGroups.Keys.Intersect(itsGroups.Keys));

                        foreach (var gid in group_ids)
                        {
                            try
                            {
                                // itsGroups holds the user's rights and myGroups the call DN's
                                // rights in the same group; CanDoCallOperations turns the pair
                                // into transfer and pickup permissions. canTransfer alone is
                                // enough to treat the user like the call's owner.
                                CanDoCallOperations(itsGroups[gid].CumulativeRights,
                                    myGroups[gid].CumulativeRights, out var canTransfer, out var canPickUp);
                                isMe |= canTransfer;

                                // manageCalls also needs the full licence, a far party that is not
                                // the user's own number, and a far party that is not a group,
                                // queue, parked call, web meeting or campaign.
                                manageCalls |= canPickUp && License.AllFeaturesEnabled
                                                         && connState2.OtherPartyDn != extension.Number
                                                         && connState2.OtherPartyType is not DnType.Group
                                                             and not DnType.Queue and not DnType.Parking
                                                             and not DnType.WebMeeting
                                                             and not DnType.OutboundCampaign
                                                             and not DnType.InboundCampaign;
                            }
                            catch (Exception ex)
                            {
                                // A failure on one shared group is logged, and the loop goes on to
                                // the next group.
                                Log.LogException(ex);
                            }

                            // Stops early once nothing more can be gained: access is granted, and
                            // manageCalls is either already set or, without the full licence, can
                            // never become set.
                            if (isMe && (manageCalls || !License.AllFeaturesEnabled))
                                break;
                        }
                    }
                }

                if (!isMe && License.AllFeaturesEnabled)
                {
                    // Last chance for users without ownership: queue managers see calls that came
                    // through a queue they manage.
                    string qdn = ac["qdn"];
                    if (string.IsNullOrEmpty(qdn))
                        // For shortened call leg - this is the only place where we have a queue
                        qdn = ac["requested-target-id"].Split('.')[0];
                    // Split('.')[0] keeps the text before the first dot, so a requested-target-id
                    // of "800.7" gives "800". Whatever the queue check returns, including 0, ends
                    // the method here.
                    if (!string.IsNullOrEmpty(qdn))
                    {
                        // Queues grant access to those who are managing these queues besides those 
                        // that had access implicitly
                        return ObjectModel.InvokeOnDNType(qdn, (Queue q) => q is not null && allQueues.IsManagerOf(q, DNHash) ? connState2?.Capabilities ?? 0 : 0);
                    }
                }

                // Example: an owner on a Connected call with manageCalls set gets the stored
                // Capabilities plus CC_Drop. The same call while still alerting gets only the
                // stored Capabilities. A missing connection state gives 0 either way.
                return isMe ? (connState2?.Capabilities ?? 0) + ((connState2?.State == LocalConnectionState.Connected && manageCalls) ? (int)ConnectionCapabilities.CC_Drop : 0) : 0;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }

            // Reached only after an exception was logged.
            return 0;
        }

        #endregion

        #region Call controls

        #region AutoAnswer

        /// <summary>
        /// Answers a connection on the client's behalf, requiring the same CC_Drop capability as
        /// dropping; isLocal is always false here.
        /// </summary>
        async static Task<IExtensible> ProcessRequesAutoAnswer(RequestAutoAnswerConnection request, IClient client)
        {
            try
            {
                ResponseAcknowledge ack;

                // FindCallConnection fills ack both on failure and on success, so ack is the reply
                // in either case.
                var l = FindCallConnection(client, request.LocalConnectionId, false, ConnectionCapabilities.CC_Drop,
                    out ack);

                if (l == null)
                    return ack;

                await CallControlAPI.AnswerAsync(l);

                // The acknowledge produced by FindCallConnection doubles as the success reply.
                return ack;
            }
            catch (PBXIsNotConnected ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("No connection with CallManager");
            }
            catch (OperationFailed ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("Drop operation failed");
            }
            catch (Exception ex)
            {
                Log.LogException(ex);

                return Acknowledges.ExceptionOccured(ex);
            }
        }

        #endregion

        #region DropCall

#if !MYPHONESERVER // second copy: RequestDropCall is handled by ProcessDropCall in ClientManager.Notify.cs (the form processRequestDropCallCallback calls)
        /// <summary>
        /// Drops a connection on which the client holds CC_Drop, but only while the client also has
        /// a call connection of their own.
        /// </summary>
        static async Task<IExtensible> ProcessDropCall(RequestDropCall request, IClient client)
        {
            try
            {
                // The original request id only ties together the trace lines written for this
                // request.
                var originalRequestId = Global.GetOrSetOriginalRequestId();
                // This fresh object is replaced by the out parameter of FindCallConnection before
                // it is used.
                var ack = new ResponseAcknowledge();

                var l = FindCallConnection(client, request.LocalConnectionId, request.IsLocal ?? false,
                                                   ConnectionCapabilities.CC_Drop, out ack);
                
                Log.LogTrace("Finished FindCallConnection, originalRequestId = {originalRequestId}", originalRequestId);
                
                if (l == null)
                {
                    Log.LogTrace("CallConnection was not found: {originalRequestId}", originalRequestId);

                    return ack;
                }

                // Rights on the target are not enough: if no connection of the user's own is
                // found, the drop is refused with NoPermission even though the target was found.
                if (FindMyCallConnection(client.UserID, client.DNHash, Log) == null)
                {
                    Log.LogTrace("My CallConnection was not found: {originalRequestId}", originalRequestId);

                    return Acknowledges.NoPermission();
                }


                Log.LogTrace("CallControlAPI.DropAsync starts with {originalRequestId} ", originalRequestId);

                await CallControlAPI.DropAsync(l);

                Log.LogTrace("CallControlAPI.DropAsync finishes with {originalRequestId} ", originalRequestId);

                return ack;
            }
            catch (PBXIsNotConnected ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("No connection with CallManager");
            }
            catch (OperationFailed ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("Drop operation failed");
            }
            catch (Exception ex)
            {
                Log.LogException(ex);

                return Acknowledges.ExceptionOccured(ex);
            }
        }

#endif
        #endregion

        #region DivertCall

        /// <summary>
        /// Diverts the connection to request.Destination, or to voicemail when vmail is true; a
        /// missing vmail flag counts as false, and CC_Drop is required as for dropping.
        /// </summary>
        static async Task<IExtensible> ProcessDivertCall(RequestDivertCall request, IClient client)
        {
            try
            {
                ResponseAcknowledge ack;

                var l = FindCallConnection(client, request.LocalConnectionId, request.IsLocal ?? false,
                    ConnectionCapabilities.CC_Drop, out ack);
                if (l == null)
                    return ack;
                await CallControlAPI.DivertAsync(l, request.Destination, request.vmail ?? false);
                return ack;
            }
            catch (PBXIsNotConnected ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("No connection with CallManager");
            }
            catch (OperationFailed ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("Drop operation failed");
            }
            catch (Exception ex)
            {
                Log.LogException(ex);

                return Acknowledges.ExceptionOccured(ex);
            }
        }

        #endregion

        #region TransferCall

        /// <summary>
        /// Transfers a connection either to another local connection of the same call or to a
        /// destination number, inside the lookup of the user's DN.
        /// </summary>
        async static Task<IExtensible> ProcessTransferCall(RequestTransferCall request, IClient client)
        {
            ResponseAcknowledge ack;

            var lcall = FindCallConnection(client, request.LocalConnectionId, false,
                                        ConnectionCapabilities.CC_Drop, out ack);
            if (lcall == null)
                return ack;

            // The lambda returns an acknowledge on every path, so a null ack afterwards is treated
            // as the user's DN not being found.
            ack = await ObjectModel.InvokeOnDNType(client.UserID, async (DN dn) =>
            {
                try
                {
                    var l = CallStorage.GetCallState(lcall.CallID)?.GetConnectionState(lcall);
                    // Get the max amount of sticky transfer attempts
                    int max_attempts = int.TryParse(request.StickyAttempts, out max_attempts) ? Math.Max(max_attempts, 0) : 0;

                    // StickyAttempts sets the retry budget: "3" gives 3, "-2" gives 0, and a
                    // missing or non-numeric value gives 0. Each pass of this loop either returns
                    // or, on the retry path, uses one attempt and continues.
                    for (; ; )
                    {
                        try
                        {
                            try
                            {
                                // A local transfer needs CC_Transfer on the source connection and
                                // a destination connection of the same call that is alerting,
                                // connected or dialing. A missing destinationLocalConnectionId is
                                // looked up as -1.
                                if (request.destinationIsLocal ?? false)
                                {
                                    if (l != null && (l.Capabilities & (int)ConnectionCapabilities.CC_Transfer) != 0)
                                    {
                                        var dst = CallStorage.GetCallState(lcall.CallID)?.GetConnectionState(request.destinationLocalConnectionId ?? -1);
                                        if (dst is { State: LocalConnectionState.Ringing or LocalConnectionState.Connected or LocalConnectionState.Dialing })
                                        {
                                            await CallControlAPI.TransferAsync(lcall, dst);
                                            return Acknowledges.Success("Local call transferred");
                                        }
                                    }
                                }
                                else
                                {
                                    // A missing destinationType maps to 0. DnType.None means a
                                    // direct transfer to the destination string; any other type
                                    // sends a service call to the user's registrar record carrying
                                    // the destination, its type and the original call id.
                                    var destType = (DnType)(request.destinationType ?? 0);

                                    if (destType == DnType.None)
                                    {
                                        await CallControlAPI.TransferAsync(lcall, request.destination);
                                        return Acknowledges.Success("Call transferred");
                                    }
                                    else
                                    {

                                        var arg = new RPCParameters();
                                        arg.Add("destination", request.destination);
                                        arg.Add("destinationType", destType);
                                        arg.Add("origCallId", lcall.CallID);

                                        await CallControlAPI.ServiceCallAsync(
                                            CallControlAPI.GetMyRegistrarRecord(client.UserID), arg);
                                        return Acknowledges.Success("Call transferred");
                                    }
                                }
                                // Reached only when a local transfer's checks fail: the source
                                // connection is answered before the destination is reported
                                // unreachable.
                                await CallControlAPI.AnswerAsync(lcall);
                                return Acknowledges.OperationFailed("Destination is not reachable");
                            }
                            catch (PBXIsNotConnected ex)
                            {
                                Log.LogException(ex);

                                return Acknowledges.OperationFailed("No connection with CallManager");
                            }
                            catch (OperationFailed ex)
                            {
                                // With sticky attempts left, the handler below retries.
                                if (max_attempts > 0)
                                    throw;
                                Log.LogException(ex);

                                return Acknowledges.OperationFailed("Destination is not reachable");
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex);

                                return Acknowledges.OperationFailed("Transfer call failed");
                            }
                        }
                        catch (OperationFailed ex)
                        {
                            Log.LogException(ex);

                            // Retry path, taken only while attempts remain and a connection state
                            // was found; otherwise the destination is reported unreachable.
                            if (max_attempts > 0)
                            {
                                Log.LogTrace("Sticky Transfer: Failed transfer attempt: {max_attempts} left", max_attempts);

                                if (l is null)
                                    return Acknowledges.Fail;

                                // The call is re-read from the cache. Only if it is still
                                // Connected is the local state reset to Connected, one attempt
                                // used and the foreign station challenged before the loop runs
                                // again.
                                lcall = CallStorage.GetActiveConnection(lcall.CallID, lcall.CallConnectionID);
                                if (lcall?.Status == ConnectionStatus.Connected)
                                {
                                    l.State = LocalConnectionState.Connected;

                                    max_attempts--;


                                    try
                                    {
                                        // A failed challenge is logged but does not stop the
                                        // retry.
                                        CallControlAPI.CCChallengeForeignStation(lcall, l.EPId);
                                    }
                                    catch (Exception exc)
                                    {
                                        Log.LogException(exc);
                                    }
                                    continue;
                                }
                            }

                            return Acknowledges.OperationFailed("Destination is not reachable");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    return Acknowledges.ExceptionOccured(ex);
                }
            });

            if (ack == null)
                ack = Acknowledges.ExtensionNotFound(client.UserID ?? "");

            return ack;
        }

        #endregion

        #region BargeInCall

        /// <summary>
        /// Requires CC_BargeIn on the target, then calls UserDevicePickup with the user's number
        /// and the call id. That call is synchronous, so the lambda finishes without awaiting
        /// anything.
        /// </summary>
        async private static Task<IExtensible> ProcessBargeInCall(RequestBargeInCall request, IClient client)
        {
            var ac = FindCallConnection(client, request.LocalConnectionId, false, ConnectionCapabilities.CC_BargeIn, out var ack);
            if (ac == null)
                return ack;

            var result = await ObjectModel.InvokeOnDNType<IExtensible, DN>(client.UserID, async (DN dn) =>
            {
                try
                {
                    CallControlAPI.UserDevicePickup(dn.Number, ac.CallID);
                    return Acknowledges.Success("Barge-in call notified");
                }
                catch (PBXIsNotConnected ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("Barge-in operation failed");
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.ExceptionOccured(ex);
                }
            });
            return result ?? Acknowledges.ExtensionNotFound(client.UserID ?? "");
        }

        #endregion

        #region ConnectionAccessRights

        /// <summary>
        /// Always replies with a rights response. Capabilities stay 0 when no connection id is sent
        /// or when the lookup throws, because every exception is swallowed here.
        /// </summary>
        static ResponseConnectionAccessRights ProcessConnectionAccessRights(RequestConnectionAccessRights request, IClient client)
        {
            var ack = new ResponseConnectionAccessRights() { ConnectionCapabilities = 0 };

            try
            {
                if (request.LocalConnectionId is not null)
                    ack.ConnectionCapabilities = CallAccessRights(client.DNHash, request.LocalConnectionId.Value);
            }
            catch
            {
            }

            return ack;
        }

        #endregion

        #region JoinCalls

        /// <summary>
        /// Both connections must be local and carry CC_Transfer. ReplaceWithPartyOfAsync puts the
        /// party of the MovePartyOf connection in place of the
        /// ReplaceLocalConnectionIdWithMovedParty connection.
        /// </summary>
        async static Task<IExtensible> ProcessJoinCalls(RequestJoinCalls request, IClient client)
        {
            ResponseAcknowledge ack;

            var lmove = FindCallConnection(client, request.MovePartyOfLocalConnectionId, true,
                                        ConnectionCapabilities.CC_Transfer, out ack);
            if (lmove == null)
                return ack;
            // ack is overwritten, so when this second lookup fails the reply describes it rather
            // than the first.
            var lreplaceWith = FindCallConnection(client, request.ReplaceLocalConnectionIdWithMovedParty, true,
                                        ConnectionCapabilities.CC_Transfer, out ack);
            if (lreplaceWith == null)
                return ack;

            try
            {
                await CallControlAPI.ReplaceWithPartyOfAsync(lreplaceWith, lmove);
                return Acknowledges.Success("Join call success");
            }
            catch (PBXIsNotConnected ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("No connection with CallManager");
            }
            catch (OperationFailed ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("Destination is not reachable");
            }
            catch (Exception ex)
            {
                Log.LogException(ex);

                return Acknowledges.OperationFailed("Join call failed");
            }
        }

        #endregion

        #region MakeCall

        /// <summary>
        /// Starts a call through CallMeback using the user's number, the destination, its id and
        /// the options flags. A missing options value counts as "0"; a non-numeric one makes
        /// int.Parse throw FormatException, which ends as ExceptionOccured.
        /// </summary>
        async static Task<IExtensible> ProcessMakeCall(RequestMakeCall request, IClient client)
        {
            var ack = await ObjectModel.InvokeOnDNType<IExtensible, DN>(client.UserID, async (DN dn) =>
            {
                try
                {
                    CallControlAPI.CallMeback(dn.Number, request.Destination, request.DestinationID, int.Parse(request.options ?? "0"), null);
                    return Acknowledges.Success("Make call notified");
                }
                catch (PBXIsNotConnected ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("Make call failed");
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.ExceptionOccured(ex);
                }
            });
            return ack ?? Acknowledges.ExtensionNotFound(client.UserID ?? "");
        }

        #endregion

        #region RecordingPlayback

        /// <summary>
        /// Plays a file on the user's phone by sending a service call to the route point found
        /// under "PlayFile". The call carries the user's extension and the file name; if no such
        /// route point is found, the reply is ExtensionNotFound.
        /// </summary>
        async static Task<IExtensible> ProcessRequestPlayFileOnPhone(string filename, IClient client)
        {
            var response = await ObjectModel.InvokeOnDNType("PlayFile", async (RoutePoint dn) =>
            {
                try
                {
                    using (var parameters = new RPCParameters())
                    {
                        parameters.Add("extension", client.UserID);
                        parameters.Add("filename", filename);

                        // SingleOrDefault allows at most one registrar contact. Two or more throw
                        // InvalidOperationException, which the general catch reports as the
                        // service not being reachable. Device and parameters are disposed only
                        // after the awaited service call completes.
                        using (var theDevice = dn.GetRegistrarContactsEx().SingleOrDefault())
                        {
                            await CallControlAPI.ServiceCallAsync(theDevice, parameters);
                            return Acknowledges.Success("PlayFile notified");
                        }
                    }
                }
                catch (PBXIsNotConnected ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("PlayFile service is not reachable");
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("PlayFile service is not reachable");
                }
            });

            return response ?? Acknowledges.ExtensionNotFound("PlayFile");
        }

        #endregion

        #region RecordingRecord

        /// <summary>
        /// Same pattern as playback, against the "RecordFile" route point. A client without a
        /// UserID is refused before any lookup.
        /// </summary>
        async static Task<IExtensible> ProcessRequestRecordFromPhone(string filename, IClient client)
        {
            if (client.UserID == null)
                return Acknowledges.OperationFailed();

            // parameters is created outside the lambda, and its using block encloses the await, so
            // it is disposed only after the service call has finished.
            using (var parameters = new RPCParameters())
            {
                parameters.Add("extension", client.UserID);
                parameters.Add("filename", filename);

                var response = await ObjectModel.InvokeOnDNType("RecordFile", async (RoutePoint rp) =>
                {
                    try
                    {
                        using (var theDevice = rp.GetRegistrarContactsEx().SingleOrDefault())
                        {
                            await CallControlAPI.ServiceCallAsync(theDevice, parameters);
                            return Acknowledges.Success("RecordFile notified");
                        }
                    }
                    catch (PBXIsNotConnected ex)
                    {
                        Log.LogException(ex);

                        return Acknowledges.OperationFailed("No connection with CallManager");
                    }
                    catch (OperationFailed ex)
                    {
                        Log.LogException(ex);

                        return Acknowledges.OperationFailed("RecordFile service is not reachable");
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex);

                        return Acknowledges.OperationFailed("RecordFile service is not available");
                    }
                });

                return response ?? Acknowledges.ExtensionNotFound("RecordFile");
            }
        }

        #endregion

        #region ChangeConference

        /// <summary>
        /// Adds, changes or removes a conference member once CanControlConference allows it. In
        /// single group mode, adding is further limited to members the client shares a group with.
        /// </summary>
        private static ResponseAcknowledge ProcessChangeConference(RequestChangeConference request, IClient client)
        {
            try
            {
                if (CanControlConference(client, request.pin))
                {
                    bool allowed = true;

                    // The extra check applies only to "add" in single group mode; other methods
                    // pass once conference control is granted.
                    if (IsSingleGroupMode && request.method == "add")
                    {
                        // Members whose number starts with '*' are always rejected here.
                        allowed = !request.member.StartsWith('*');
                        if (allowed)
                        {
                            using var dn = PhoneSystem.Root.GetDNByNumber(request.member);
                            if (dn is not null)
                            {
                                // A member who is not found, or who belongs only to favourite
                                // groups, may be added. Otherwise the client must be in one of
                                // that member's non-favourite groups, matched by DN.ID against
                                // client.DNHash.
                                if (dn.Groups.Any(x => !x.IsFavorite()))
                                {
                                    allowed = dn.Groups.Any(x => !x.IsFavorite() && x.GroupMembers.Any(a => a.DN.ID == client.DNHash));
                                }
                            }
                        }
                    }

                    // A null pin targets the client's own conference, named "*" plus the user id,
                    // so user 101 changes "*101".
                    if (allowed)
                    {
                        // Process in models
                        ObjectModel.ChangeConference(request.pin ?? ("*" + client.UserID),
                            request.method, request.member, request.mute, request.hold);

                        return Acknowledges.Success();
                    }

                    return Acknowledges.NoPermission();
                }

                return Acknowledges.NoPermission();
            }
            catch (Exception ex)
            {
                Log.LogException(ex);

                return Acknowledges.ExceptionOccured(ex);
            }
        }

        /// <summary>
        /// Decides whether the client may control the conference named by pin.
        /// </summary>
        private static bool CanControlConference(IClient client, string? pin)
        {
            // No pin means the client's own conference, which is always allowed.
            if (pin is null)
                return true;

            var conf = ObjectModelCache.ConferenceStorage.GetConference(pin);
            if (conf is null)
                return false;

            // WmBridge sessions may control any existing conference, without the moderator check.
            if (client.Session?.ClientType == ClientTypes.WmBridge)
            {
                return true;
            }

            // moderators is a comma-separated list compared entry by entry, exact and
            // case-sensitive: "100,101" admits user 101 but not user 10.
            return !string.IsNullOrEmpty(conf["moderators"].Split(',').FirstOrDefault(x => x.Equals(client.UserID)));
        }

        #endregion

        #region PickupCall

        /// <summary>
        /// Picks up a call on which the client holds CC_Pickup, with the user's own DN as the
        /// pickup target.
        /// </summary>
        async static Task<IExtensible> ProcessPickupCall(RequestPickupCall request, IClient client)
        {
            ResponseAcknowledge ack;

            var lcall = FindCallConnection(client, request.LocalConnectionId, request.IsLocal ?? false,
                ConnectionCapabilities.CC_Pickup, out ack);
            if (lcall == null)
                return ack;

            var response = await ObjectModel.InvokeOnDNType<IExtensible, DN>(client.UserID, async (DN dn) =>
            {
                try
                {
                    var state = CallStorage.GetCallState(lcall.CallID);
                    var conn = state?.GetConnectionState(lcall);
                    // An interrupted call is refused with InterruptedCall before any pickup is
                    // attempted.
                    var interrupted = state?.IsInterruptedCall(conn?.ID) ?? false;
                    if (interrupted)
                        return Acknowledges.InterruptedCall;

                    // The pickup source is the number of the first alerting connection on a DN
                    // other than the user's, checked both by reference and by Equals. If there is
                    // none, pickFromDN is null and is passed on as null.
                    var pickFromDN = state?.Connections
                            .FirstOrDefault(x => x.State == LocalConnectionState.Ringing && x.DN != dn && !x.DN.Equals(dn))?.DN.Number;

                    await CallControlAPI.PickupAsync(dn.Number, pickFromDN);
                    return Acknowledges.Success("Pickup call notified");
                }
                catch (PBXIsNotConnected ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.OperationFailed("Pickup operation failed");
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);

                    return Acknowledges.ExceptionOccured(ex);
                }
            });
            return response ?? Acknowledges.ExtensionNotFound(client.UserID ?? "");
        }

        #endregion

        #region Messages

        /// <summary>
        /// Returns recent chat messages, either of one conversation or with one party. Validation
        /// runs first: either Party or IdConversation, plus Count, must be present, and the client
        /// needs both a UserID and a session.
        /// </summary>
        async static Task<IExtensible> ProcessGetMyLastMessages(RequestGetMyLastMessages request, IClient client,
                                                                CancellationToken token)
        {
            if (string.IsNullOrEmpty(request.Party) && !request.IdConversation.HasValue)
                return Acknowledges.RequiredFieldIsEmpty("Party or IdConversation must be specified", "Party");
            if (!request.Count.HasValue)
                return Acknowledges.RequiredFieldIsEmpty("Count parameter must be specified", nameof(request.Count));
            if (client.UserID == null || client.Session is null)
                return Acknowledges.OperationFailed();

            try
            {
                // Anonymous clients may only read by conversation id, and their messages are
                // fetched with CRT_Anonymous.
                if (client.Session.ClientType == ClientTypes.Anonymous)
                {
                    if (request.IdConversation.HasValue)
                    {
                        try
                        {
                            var list = await ChatManager.GetMyLastMessages(client.UserID,
                                request.IdConversation.Value, request.Count.Value,
                                request.StartFromId, ChatRecipientType.CRT_Anonymous, token);

                            var response = new ResponseMyMessages();
                            response.Messages.AddRange(list);
                            return response;
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex);
                            return Acknowledges.ExceptionOccured(ex);
                        }
                    }
                    return Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", "IdConversation");
                }
                // Extension clients must resolve to an existing Extension. A conversation id takes
                // precedence over Party and uses CRT_Local; StartFromId is passed through and only
                // shown as 0 in the trace when absent.
                if (client.Session.ClientType == ClientTypes.Extension)
                {
                    if (ObjectModel.InvokeOnDNType(client.UserID, (Extension ext) => ext is not null))
                    {
                        List<ChatMessage>? messages = null;
                        try
                        {
                            if (request.IdConversation.HasValue)
                            {
                                Log.LogTrace("GetMyLastMessages({UserId},{ConversationId},{Count},{Value})", client.UserID,
                                    request.IdConversation.Value, request.Count, request.StartFromId ?? 0);

                                messages = await ChatManager.GetMyLastMessages(client.UserID,
                                    request.IdConversation.Value, request.Count.Value,
                                    request.StartFromId, ChatRecipientType.CRT_Local, token);
                            }
                            else
                            {
                                Log.LogTrace("GetMyLastMessages({UserId},{Party},{Count},{Value})", client.UserID,
                                    request.Party, request.Count, request.StartFromId ?? 0);

                                messages = await ChatManager.GetMyLastMessages(client.UserID,
                                    request.Party, request.Count.Value,
                                    request.StartFromId, token);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex);
                            return Acknowledges.ExceptionOccured(ex);
                        }

                        // Both branches above either assign messages or return, so the list is set
                        // by the time it is copied into the response.
                        var response = new ResponseMyMessages();
                        response.Messages.AddRange(messages);
                        return response;
                    }
                    return Acknowledges.ExtensionNotFound(client.UserID);
                }
                // Every other client type is refused.
                return Acknowledges.NoPermission();
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return Acknowledges.ExceptionOccured(ex);
            }
        }
        #endregion
        #endregion
    }
}
