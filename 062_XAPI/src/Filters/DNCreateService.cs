/*
 * Numbers for new DNs. A chosen number must have the form its kind needs
 * (UniqueDNNumberAttribute.IsValid), lie in the caller's group's range for the kind (when the
 * group has one) and be neither an existing DN nor an emergency number. A new number is the first
 * free one of that range (a parking: the first free SP<n>), or, without a range, comes from DnGenerator, which starts where the
 * kind's numbers start (users at 1, queues, ring groups and IVRs at 8, faxes at 88) and skips
 * taken and emergency numbers. Callers hold the DNCreateLock around allocation and save, so two
 * requests don't get the same number.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Validators;

namespace XAPI.Filters;

public sealed class DNCreateService(IPhoneSystem phoneSystem, ITenant tenant) : IDNCreateService
{
    public bool TryValidate(ModelStack stack, DNType type, string number)
    {
        if (string.IsNullOrEmpty(number) || !UniqueDNNumberAttribute.IsValid(number, type, phoneSystem)
            || !IsInRange(GetRangeForDnType(phoneSystem.GetENL(), tenant.MyGroup, type), number))
        {
            stack.AddModelError(Messages.XAPI_INVALID);
            return false;
        }

        using var existing = phoneSystem.GetDNByNumber(number);
        if (existing != null || phoneSystem.GetEmergencyNumbers().Contains(number))
        {
            stack.AddModelError(Messages.XAPI_ALREADY_IN_USE);
            return false;
        }
        return true;
    }

    public bool TryAllocate(ModelStack stack, DNType type, out string number)
    {
        var range = GetRangeForDnType(phoneSystem.GetENL(), tenant.MyGroup, type);
        if (type == DNType.ParkExtension)
        {
            // Parkings are numbered SP0, SP1, ...: the first free one.
            var taken = phoneSystem.GetAll<DN>().Select(dn => dn.Number).ToHashSet();
            number = Enumerable.Range(0, int.MaxValue).Select(n => $"SP{n}").First(n => !taken.Contains(n));
        }
        else if (range != null)
        {
            number = GetNextAvailableDnInRange(range, phoneSystem, []);
        }
        else
        {
            var generator = new DnGenerator(phoneSystem);
            generator.SetStarts(type switch
            {
                DNType.Receptionist => DNType.IVR,
                DNType.SimpleUser or DNType.Line or DNType.Trunk or DNType.ExternalLine => DNType.Extension,
                _ => type,
            });
            try
            {
                number = generator.NewDn();
            }
            catch (NoMoreDnAvailableException)
            {
                number = string.Empty;
            }
        }

        if (string.IsNullOrEmpty(number))
        {
            stack.AddModelError(ExtensionUtils.Warnings.NoMoreNumbersAvailable);
            number = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The numbers a group may give DNs of the kind: its USER_NUMBER_FROM/TO for users,
    /// TRUNK_NUMBER_FROM/TO for trunks and SYSTEM_NUMBER_FROM/TO for the other kinds; null (no
    /// limit) without a group or when the range is not set. Ends shorter than the extension number
    /// length <paramref name="enl"/> are padded with zeros on the left.
    /// </summary>
    public static (string From, string To)? GetRangeForDnType(int enl, Group group, DNType type)
    {
        if (group == null)
            return null;
        var prefix = type switch
        {
            DNType.Extension or DNType.SimpleUser or DNType.ExternalAgent => "USER",
            DNType.Trunk or DNType.Line or DNType.ExternalLine => "TRUNK",
            _ => "SYSTEM",
        };
        var from = group.GetPropertyValue(prefix + "_NUMBER_FROM");
        var to = group.GetPropertyValue(prefix + "_NUMBER_TO");
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
            return null;
        return (from.PadLeft(enl, '0'), to.PadLeft(enl, '0'));
    }

    /// <summary>True when there is no range or the number lies in it (same length, compared as numbers).</summary>
    public static bool IsInRange((string From, string To)? range, string number)
    {
        if (range is not { } r)
            return true;
        return number.Length == r.From.Length
            && long.TryParse(number, out var value) && long.TryParse(r.From, out var from) && long.TryParse(r.To, out var to)
            && value >= from && value <= to;
    }

    /// <summary>
    /// The first number of the range that no DN has and that is neither an emergency number nor one
    /// of <paramref name="excluded"/>; empty when none is left (or there is no range).
    /// </summary>
    public static string GetNextAvailableDnInRange((string From, string To)? range, IPhoneSystem phoneSystem, string[] excluded)
    {
        if (range is not { } r || !long.TryParse(r.From, out var from) || !long.TryParse(r.To, out var to))
            return string.Empty;
        var taken = phoneSystem.GetAll<DN>().Select(dn => dn.Number)
            .Concat(phoneSystem.GetEmergencyNumbers())
            .Concat(excluded ?? [])
            .ToHashSet();
        for (var value = from; value <= to; value++)
        {
            var number = value.ToString("D" + r.From.Length);
            if (!taken.Contains(number))
                return number;
        }
        return string.Empty;
    }
}
