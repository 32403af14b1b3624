/*
 * Tells event handlers whether a controller's status, its address or both changed, and whether an
 * email should go out, which defaults to no.
 */
using GenericUtilsNet;
using System;
using System.Collections.Concurrent;

namespace _BRIVOLIA.SBC
{
    public class SbcChangedEventArgs : EventArgs
    {
        public readonly bool StatusChanged;
        public readonly bool AddressChanged;
        public readonly bool SendEmail;

        public SbcChangedEventArgs(bool status, bool address, bool email = false) : base()
        {
            StatusChanged = status;
            AddressChanged = address;
            SendEmail = email;
        }
    }
}
