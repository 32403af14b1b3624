/*
 * Relays online and offline transitions of entries to subscribers through one event. Offline
 * carries the new state, and Notify does nothing when there are no subscribers.
 */
using System;

namespace _BRIVOLIA.SBC
{
    public class SbcStateChangedEventArgs : EventArgs
    {
        public readonly bool Offline;

        public SbcStateChangedEventArgs(bool offline)
        {
            Offline = offline;
        }
    }

    internal class SbcStateNotification : ISbcStateNotification
    {
        public event EventHandler<SbcStateChangedEventArgs> StateChanged;

        public void Notify(object e, SbcStateChangedEventArgs args)
        {
            StateChanged?.Invoke(e, args);
        }
    }
}
