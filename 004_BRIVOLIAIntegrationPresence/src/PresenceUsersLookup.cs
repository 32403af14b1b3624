/*
 * Keeps a live index of extensions, keyed by Azure user ID, and re-raises the index's Updated
 * event as its own. Only enabled extensions with calendar sync and an Exchange licence property of
 * "1" get a key; all others get null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using Integration.Microsoft365.Extensions;

namespace _BRIVOLIA.Integration.Presence
{
    using Extension = SOLLAVEX.Configuration.Extension;

    internal class PresenceUsersLookup : IDisposable, IPresenceUsersLookup
    {
        private readonly IOMLookup<string, Extension> extensionLookup;

        public event EventHandler? Updated;

        public PresenceUsersLookup(IPhoneSystem phoneSystem)
        {
            extensionLookup = phoneSystem.CreateLookup<string, Extension>(phoneSystem.GetExtensions,
                ext => ext.IsCalendarSyncEnabled() &&
                    ext.Enabled &&
                    ext.GetPropertyValue("HAS_EXCHANGE_LICENSE") == "1"
                        ? ext.GetPropertyValue("AZURE_USER_ID")
                        : null, "DN");
            extensionLookup.Updated += MyUpdated;
        }

        private void MyUpdated(object? sender, EventArgs args) =>
            Updated?.Invoke(this, args);

        public void Dispose()
        {
            // Unsubscribing before disposing means the lookup no longer holds a reference to this
            // instance.
            extensionLookup.Updated -= MyUpdated;
            extensionLookup.Dispose();
        }

        /// <summary>
        /// Returns a Clone of the first extension found for the ID, or null when nothing is found.
        /// </summary>
        public Extension? GetExtension(string azureId) =>
            (Extension?)((IOMSnapshot?)extensionLookup.Lookup(azureId)?.FirstOrDefault())?.Clone();

        public IEnumerable<string> GetAzureIdList() => extensionLookup.Keys;
    }
}
