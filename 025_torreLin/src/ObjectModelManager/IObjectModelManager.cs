/*
 * Declares change events for configuration objects. Each handler receives the changed item's
 * notification data, or the Group itself for GroupChanged, together with the kind of update. The
 * events are nullable, so an event with no subscribers holds null. Subscribers attach to the one
 * shared instance the container provides.
 */
using SOLLAVEX.Configuration;

namespace _torreLin.ObjectModelManager;

internal interface IObjectModelManager
{
    event Action<NotificationEventArgs, UpdateOperation>? ExtensionChanged;
    event Action<Group, UpdateOperation>? GroupChanged;
    event Action<NotificationEventArgs, UpdateOperation>? RegistrationRecord;
    event Action<NotificationEventArgs, UpdateOperation>? ParameterChanged;
    event Action<NotificationEventArgs, UpdateOperation>? ExternalLineChanged;
    event Action<NotificationEventArgs, UpdateOperation>? QChanged;
    event Action<NotificationEventArgs, UpdateOperation>? RgChanged;
    event Action<NotificationEventArgs, UpdateOperation>? IvrChanged;
    event Action<NotificationEventArgs, UpdateOperation>? TenantChanged;
    event Action<NotificationEventArgs, UpdateOperation>? ActiveConnectionChanged;
    event Action<NotificationEventArgs, UpdateOperation>? StatisticsChanged;
    event Action<NotificationEventArgs, UpdateOperation>? PhoneBookEntryChanged;
    event Action<NotificationEventArgs, UpdateOperation>? RoutePointChanged;
}
