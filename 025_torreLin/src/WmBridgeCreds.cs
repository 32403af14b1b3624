/*
 * Holds a MyPhone URI, user name and password as settable properties, with no behaviour.
 */
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace _torreLin
{
    internal class WmBridgeCreds
    {
        public string MyPhoneUri { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
