/*
 * Maps DN objects into the API's XPeer shape. TypeOfPeer picks the peer type from the runtime
 * class. DnToPeerFactory fills a peer with that type, its visible group memberships (each turned
 * into a peer group carrying the member's role) and at most one tag. The other helpers read single
 * facts: the stored live chat authentication, whether the class counts as a system extension, and
 * whether a route point is set up as a service principal, which DnToPeerFactory uses when choosing
 * tags.
 */
using System.Collections.Immutable;
using System.Linq;
using XAPI.Models;
using SOLLAVEX.Configuration;
using static ConfigurationManagementModel.Extensions.DNExtensions;
using static ConfigurationManagementModel.DNExtension;
using static ConfigurationManagementModel.IVRExtension;
using static ExtensionUtils.PhonesystemExtensions;
using ExtensionUtils;

namespace XAPI.Extensions;

public static class DNExtensions
{
    /// <summary>
    /// Every peer built here shares these tag arrays, so callers must not change their contents or
    /// every later peer would see the change.
    /// </summary>
    private static readonly XUserTag[] EmptyTags = [];
    private static readonly XUserTag[] WakeUp = new[] { XUserTag.WakeUp };
    private static readonly XUserTag[] FaxServer = new[] { XUserTag.FaxServer };
    private static readonly XUserTag[] ServicePrincipal = new[] { XUserTag.Principal };

    public static XPeerType TypeOfPeer(this DN dn) =>
        dn switch
        {
            Extension _ => XPeerType.Extension,
            RingGroup _ => XPeerType.RingGroup,
            FaxExtension _ => XPeerType.Fax,
            IVR _ => XPeerType.IVR,
            Queue _ => XPeerType.Queue,
            ParkExtension _ => XPeerType.Parking,
            ConferencePlaceExtension _ => XPeerType.Conference,
            ExternalLine _ => XPeerType.ExternalLine,
            SpecialMenu _ => XPeerType.SpecialMenu,
            RoutePoint _ => XPeerType.RoutePoint,
            Group _ => XPeerType.Group,
            _ => XPeerType.None,
        };

    public static XPeer DnToPeerFactory(this DN dn, IPhoneSystem phoneSystem, bool globallyHidden, string? faxServerNumber = null)
    {

        var tags = EmptyTags;

        // Hidden memberships are left out, and a DN with no membership list gets MemberOf null
        // rather than an empty array.
        var groups =
            dn.GroupMembership?
                .Where(member => !member.IsHidden())
                .Select(member => member.PeerGroupFactory(phoneSystem))
                .ToArray();

        // Groups return early with the group's display name and no tags, and Hidden is not set for
        // them.
        if (dn is Group groupDn)
            return new XPeer()
            {
                Type = dn.TypeOfPeer(),
                Number = groupDn.Number,
                Id = groupDn.ID,
                Name = groupDn.GetDisplayName(phoneSystem),
                MemberOf = groups,
                Tags = tags
            };

        // Only one tag is chosen, in this order: a wake-up IVR, then a fax extension whose number
        // equals faxServerNumber, then a service principal route point; everything else keeps no
        // tags.
        if (dn is IVR ivrDn && ivrDn.GetIVRType(phoneSystem) is ConfigurationManagementModel.IVRType.WakeUp)
            tags = WakeUp;
        else if (dn is FaxExtension && dn.Number == faxServerNumber)
            tags = FaxServer;
        else if (dn.IsServicePrincipal())
            tags = ServicePrincipal;

        // && binds tighter than ||, so a DN is hidden when it is hidden itself, or when
        // globallyHidden is set and it is a ring group, IVR, queue, fax extension or route point;
        // other types ignore globallyHidden.
        return new XPeer()
        {
            Hidden = dn.IsHiddenDn() || globallyHidden && dn is RingGroup or IVR or Queue or FaxExtension or RoutePoint,
            Type = dn.TypeOfPeer(),
            Number = dn.Number,
            Id = dn.ID,
            Name = dn.ToName(),
            MemberOf = groups,
            Tags = tags
        };
    }

    /// <summary>
    /// Returns the authentication needed to fetch the live chat of this extension.
    /// </summary>
    /// <param name="ext">The extension.</param>
    /// <returns>The requested <see cref="XLiveChatAuthentication"/>.</returns>
    public static XLiveChatAuthentication GetLiveChatAuthenthication(this DN ext)
    {
        // A missing, non-numeric or undefined stored value falls back to Both.
        if (int.TryParse(ext.GetPropertyValue(DnCallUsRequirement.Name), out var value) &&
            Enum.IsDefined(typeof(XLiveChatAuthentication), value))
            return (XLiveChatAuthentication)value;

        return XLiveChatAuthentication.Both; // the default value
    }

    public static bool IsSystemExtension(this DN y)
    {
        // Any class other than these four counts as a system extension, so ring groups, IVRs,
        // queues and similar types all return true.
        return y is not Extension and not ExternalLine and not RoutePoint and not Group;
    }

    public static bool IsServicePrincipal(this DN dn)
    {
        return dn is RoutePoint && dn!.GetProperty(RoutePointProperties.CF_APP_TYPE) is XRoutePointType.ServicePrincipal;
    }
}
