/*
 * Starts and stops mobile push notifications for ringing calls by watching active-connection
 * events from the object model manager. A qualifying connection gets one PushSending, stored by
 * connection ID. To qualify, it must be dialing or alerting on an extension, carry push pickup
 * data and come from a registered mobile client contact. When the connection is removed, its
 * sender is stopped and released. StartAsync reads the phonebook name-order parameter and
 * subscribes to both events, and StopAsync unsubscribes. Parameter-change events keep the name
 * order current for senders created later.
 */
using _BRIVOLIA.Push;
using _torreLin.ObjectModelManager;
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using QuareZa;

namespace _torreLin.Push;

internal class PushCalls : IHostedService
{
    private const string AttachedDataPushPickupField = "public_push_pickupinfo";
    private const string AttachedDataPushCallerIdField = "public_push_callerid";
    private const string AttachedDataPushCallerNameField = "public_push_callername";

    /// <summary>
    /// Senders keyed by ActiveConnection.ID. An entry exists from the first qualifying update until
    /// the Remove event for that connection or until StopAsync.
    /// </summary>
    private readonly Dictionary<int, PushSending> _hashCodeToAc;

    private ILicenseService _licenseService;
    private IObjectModelManager _objectModelManager;
    private IPhoneSystem _phoneSystem;
    private IPushTransport _pushTransport;

    /// <summary>
    /// Phonebook name-order setting passed to every new sender. It stays "0" until StartAsync reads
    /// the parameter.
    /// </summary>
    private string PhoneBookLastFirst;

    public PushCalls(ILicenseService licenseService, IObjectModelManager objectModelManager, IPhoneSystem phoneSystem, IPushTransport pushTransport)
    {
        _licenseService = licenseService;
        _objectModelManager = objectModelManager;
        _phoneSystem = phoneSystem;
        _pushTransport = pushTransport;
        _hashCodeToAc = [];
        PhoneBookLastFirst = "0";
    }

    private void Instance_ActiveConnectionChanged(NotificationEventArgs args, UpdateOperation op)
    {
        try
        {
            string contact;
            if (args.ConfObject is not ActiveConnection fcc)
            {
                throw new Exception("ActiveConnection expected here");
            }

            var acKey = fcc.ID;

            if (op == UpdateOperation.Remove)
            {
                // The entry is removed first, then Stop signals the sender to finish, and the
                // using block releases this class's share of it.
                if (_hashCodeToAc.Remove(acKey, out var snd))
                {
                    using (snd)
                    {
                        snd.Stop();
                    }
                }

                return;
            }

            // Later updates of a connection that already has a sender are ignored, so each
            // connection starts a push only once.
            if (_hashCodeToAc.ContainsKey(acKey))
            {
                return;
            }

            var status = fcc.Status;
            // With an expired license no push is sent. The debug line is logged only for dialing
            // connections.
            if (_licenseService.IsLicenseExpired)
            {
                if (status == ConnectionStatus.Dialing)
                {
                    LoggerNet.Log.Debug("licenseService.IsMaintenanceExpired == true");
                }
                return;
            }

            var pickupInfo = fcc[AttachedDataPushPickupField];

            // All three must hold: the DN is an Extension, pickup data is attached, and the call
            // is dialing or alerting. A connection rejected here can still qualify on a later
            // update.
            if (fcc.DN is not Extension dn || string.IsNullOrEmpty(pickupInfo) ||
                (status != ConnectionStatus.Dialing && status != ConnectionStatus.Alerting))
            {
                if (string.IsNullOrEmpty(pickupInfo))
                {
                    LoggerNet.Log.Debug("public_push_pickupinfo is not attached");
                }
                return;
            }

            // The device contact must start with sip:{extension}@{IVRSIPINTERFACE}:{IVR_SIPPORT},
            // for example sip:100@host:5060 for extension 100. It must also exactly match a
            // registrar contact of the extension whose user agent is the mobile client string.
            if (fcc["devcontact"] is { } aStr && aStr.StartsWith($"sip:{dn.Number}@{_phoneSystem.GetParameterValue("IVRSIPINTERFACE")}:{_phoneSystem.GetParameterValue("IVR_SIPPORT")}", StringComparison.Ordinal) &&
                  dn.GetRegistrarContactsEx().Any(x => x.UserAgent == "BRIVOLIA Mobile Client" && x.Contact == aStr))
            {
                contact = aStr;
            }
            else
            {
                LoggerNet.Log.Debug("DN {0} doesn't have registered PUSH devices", dn.Number);
                return;
            }

            var callerName = fcc[AttachedDataPushCallerNameField];
            var callerId = fcc[AttachedDataPushCallerIdField];

            string contactImage = null;
            // Image lookup failures are logged, and the push still goes out with a null image.
            try
            {
                // An internal caller's own image is used. For an external line, the extension's
                // contacts are searched first, then the tenant's.
                if (_phoneSystem.GetDNByNumber(callerId) is Extension callDn)
                {
                    contactImage = callDn.GetContactImage();
                }
                else if (fcc.InternalParty is ExternalLine)
                {
                    PhoneBookEntry entry = dn.FindContacts(callerId, uint.MaxValue).FirstOrDefault();
                    if (entry == null)
                    {
                        using var tenant = _phoneSystem.GetTenant();
                        entry = tenant.FindContacts(callerId, uint.MaxValue).FirstOrDefault();
                    }

                    if (entry != null)
                    {
                        contactImage = entry.GetContactImage();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerNet.Log.Exception(ex);
            }

            // PushSending starts its work in its constructor, so adding the entry here begins the
            // call-start push.
            _hashCodeToAc.Add(acKey, new(_pushTransport, dn.Number, pickupInfo, callerId, callerName, fcc.CallID, fcc.ID, contactImage, PhoneBookLastFirst));
        }
        catch (Exception ex)
        {
            LoggerNet.Log.Exception(ex);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Falls back to "0" when the parameter is missing.
        PhoneBookLastFirst = _phoneSystem.GetParameterValue("PHONEBOOK_LAST_FIRST") ?? "0";
        _objectModelManager.ActiveConnectionChanged += Instance_ActiveConnectionChanged;
        _objectModelManager.ParameterChanged += ObjectModelManager_ParameterChanged;

        return Task.CompletedTask;
    }

    private void ObjectModelManager_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
    {
        var par = (Parameter)args.ConfObject;
        if (par.Name == "PHONEBOOK_LAST_FIRST")
        {
            // A removed parameter resets the order to "0". Only senders created afterwards see any
            // change.
            if(op == UpdateOperation.Remove)
            {
                PhoneBookLastFirst = "0";
                return;
            }

            PhoneBookLastFirst = par.Value;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _objectModelManager.ActiveConnectionChanged -= Instance_ActiveConnectionChanged;
        _objectModelManager.ParameterChanged -= ObjectModelManager_ParameterChanged;
        foreach (var snd in _hashCodeToAc.Values)
        {
            using (snd)
            {
                snd.Stop();
            }
        }
        _hashCodeToAc.Clear();
        return Task.CompletedTask;
    }
}
