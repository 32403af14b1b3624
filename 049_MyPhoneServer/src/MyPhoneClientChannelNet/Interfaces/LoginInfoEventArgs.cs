/*
 * Event data that wraps the LoginInfo from a successful login for LoggedIn subscribers.
 */
using System;
using MyPhone.Notifications;

namespace MyPhoneClientChannelNet.Interfaces
{
    public class LoginInfoEventArgs : EventArgs
    {
        public LoginInfo Info { get; private set; }
        public LoginInfoEventArgs(LoginInfo _info)
        {
            Info = _info;
        }
    }
}
