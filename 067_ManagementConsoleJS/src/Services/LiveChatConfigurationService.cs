/*
 * Resolves website live-chat settings for a route or name from two sources: a click-to-call DN
 * held by the cache service, and a stored website-link statistics record read through the phone
 * system. Each lookup tries the DN first and falls back to the statistics record, and every
 * statistics object is disposed after use. In both cases chat is reported as enabled only when the
 * system-wide chat parameter is also on.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using global::XAPI.Extensions;
using global::XAPI.Models;
using global::XAPI.Wizards;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Services
{
    /// <summary>
    /// Looking up, verifying and building website link models from DN or Statistics
    /// </summary>
    internal class LiveChatConfigurationService(
        IPhoneSystem phoneSystem,
        ICallUsCacheService callUsCacheService)
        : ILiveChatConfigurationService
    {
        /// <summary>
        /// Created once per service instance and reused to convert statistics records into
        /// XWebsiteLink models.
        /// </summary>
        private readonly WebsiteLinkService _websiteLinkService = new WebsiteLinkService(phoneSystem, new CommonTenant(phoneSystem, null));

        /// <summary>
        /// Read on each access, so a change to the global chat parameter applies to the next
        /// lookup.
        /// </summary>
        private bool IsGlobalChatEnabled => PhoneSystemExtension.GetProperty(phoneSystem, ParameterDefinitions.ChatIsEnabled);

        /// <summary>
        /// Looks up a website link configuration based on a route string. It first queries the cache for DN configurations and then falls back to Statistics in the database if no DN configuration is found.
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        public XWebsiteLink ConfigurationFactory( string route )
        {
            // Returns null only when neither source yields a link.
            return GetFromDN(route) ?? GetFromStatistic(route);
        }

        /// <summary>
        /// Determines whether a website link configuration exists for the specified name. It first checks the cache for DN configurations and then queries the database for Statistics if no DN configuration is found. Returns true if a configuration exists in either source, otherwise false.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Has( string name )
        {
            var d = callUsCacheService.GetClicktoCallDN(name);
            if (d != null)
                return true;

            using var stat = phoneSystem.CreateStatistics( "S_WEBSITELINK", name);
            // An ID of 0 is treated as no stored record, the same test the other lookups use.
            if (stat.ID != 0)
                return true;
            return false;
        }

        /// <summary>
        /// Infrastructure method for live chat Login flow. It tries to find a live chat based on the name and returns the associated live chat if found. It first checks the cache for DN configurations and then queries the database for Statistics if no DN configuration is found. Returns null if no configuration exists in either source.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public DN GetDn( string name )
        {
            var d = callUsCacheService.GetClicktoCallDN(name);
            if (d != null)
            {
                // Returns the result of Clone rather than the cached DN; if that result is not a
                // DN, the lookup goes on to the statistics record.
                var clone = d.Clone() as DN;
                if (clone != null)
                    return clone;
            }

            using var s = phoneSystem.CreateStatistics("S_WEBSITELINK", name);
            if (s is { ID: not 0 })
            {
                // The record's pv_dn value is a DN number; an empty value gives null.
                var dnNumber = s["pv_dn"];
                if (!string.IsNullOrEmpty(dnNumber))
                    return phoneSystem.GetDNByNumber(dnNumber);
            }

            return null;
        }

        private XWebsiteLink GetFromStatistic( string route )
        {
            using var stat = phoneSystem.CreateStatistics("S_WEBSITELINK", route);
            // A record without pv_dn yields null before any other check.
            if (string.IsNullOrEmpty(stat["pv_dn"]))
                return null;
            // A value containing '*' skips the DN check, so such a link can be returned even when
            // no DN has that number; any other value must resolve to an existing DN.
            if (!stat["pv_dn"].Contains('*'))
            {
                // Make sure that the  DN is not null
                var d = phoneSystem.GetDNByNumber(stat["pv_dn"]);
                if (d == null)
                    return null;
            }

            if (stat.ID == 0)
                return null;
            
            var webSiteLink = _websiteLinkService.ToXAPI(stat);
            // The stored chat flag is kept only when global chat is enabled; otherwise it is
            // forced to false.
            webSiteLink.ChatEnabled = IsGlobalChatEnabled ? webSiteLink.ChatEnabled : false;
            return webSiteLink;
        }

        private XWebsiteLink GetFromDN( string route )
        {
            var dn = callUsCacheService.GetClicktoCallDN(route);
            if (dn == null)
                return null;

            // Defaults are fixed for DN-based links with two exceptions: meetings are on when the
            // DN has a non-empty web meeting friendly name, and chat needs both the global switch
            // and the DN's own setting.
            var model = new XWebsiteLink
            {
                Advanced = new XLiveChatAdvancedSettings
                {
                    CommunicationOptions = XLiveChatCommunication.ChatAndCall
                },
                General = new XGeneralLiveChatSettings
                {
                    EnableOnMobile = true,
                    AllowSoundNotifications = true,
                    Authentication = dn.GetLiveChatAuthenthication()
                },
                Styling = new XLiveChatStyling
                {
                    Animation = XAnimationStyle.AnimatedAll,
                    Minimized = false
                },
                ChatBox = new XLiveChatBox
                {
                    MinimizedStyle = XLiveChatMinimizedStyle.CallMeButtonAndAvatar,
                    ShowOperatorActualName = true
                },
                CallsEnabled = true,
                MeetingEnabled = !string.IsNullOrEmpty(dn.GetPropertyByName(DNExtension.DnWebMeetingFriendlyName.Name)?.ToString()),
                ChatEnabled = IsGlobalChatEnabled ? dn.GetCallUsEnableChat() : false
            };

            return model;
        }
    }
}
