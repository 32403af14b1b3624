/*
 * Event channel for entry online and offline transitions.
 */
using System;

namespace _BRIVOLIA.SBC
{
    public interface ISbcStateNotification
    {
        event EventHandler<SbcStateChangedEventArgs> StateChanged;
        void Notify( object e, SbcStateChangedEventArgs args );
    }
}
