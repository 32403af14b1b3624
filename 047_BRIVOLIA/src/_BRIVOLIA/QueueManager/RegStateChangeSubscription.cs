/*
 * Holds a registration-state callback together with the last known registered flag for one
 * subscription.
 */
using System;

namespace _BRIVOLIA.QueueManager
{
    /// <summary>
    /// For knowing in which sequence some phone has been registered and unregistered, as it is not guaranteed in the callback event
    /// </summary>
    internal class RegStateChangeSubscription
    {
        public Action<bool> Func { get; set; }
        public bool IsRegistered { get; set; }
    }
}
