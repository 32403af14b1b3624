// Stand-in for the configuration object model: rights of group roles. A RightsDescriptor is
// written as <role name="..." flag="true|false" .../>: a group role holds the full set, a
// member's role tag names the role and may override single flags.
using System.Reflection;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration;

public static class CommonRightsCache
{
    public class RightsDescriptor
    {
        public string rolename;
        public bool? assignClearOperations;
        public bool? allowToManageCompanyBook;
        public bool? canSeeGroupCalls;
        public bool? canSeeGroupMembers;
        public bool? showMyPresence;
        public bool? showMyCalls;
        public bool? performOperations;
        public bool? allowIVR;
        public bool? allowParking;
        public bool? canIntercom;
        public bool? canBargeIn;
        public bool? canSeeGroupRecordings;
        public bool? allowToChangePresence;

        /// <summary>The text could not be read as rights.</summary>
        public bool Invalid { get; set; }

        /// <summary>Some flags are not set (neither by the role nor the member).</summary>
        public bool Incomplete => Flags.Any(f => f.GetValue(this) == null);

        private static IEnumerable<FieldInfo> Flags =>
            typeof(RightsDescriptor).GetFields().Where(f => f.FieldType == typeof(bool?));

        public RightsDescriptor() { }

        /// <summary>A role with every flag set to <paramref name="isAdmin"/> (an admin may do all; null: unset).</summary>
        public RightsDescriptor(string rolename, bool? isAdmin = null)
        {
            this.rolename = rolename;
            foreach (var f in Flags)
                f.SetValue(this, isAdmin);
        }

        /// <summary>This role's flags, where unset taken from <paramref name="role"/>.</summary>
        internal RightsDescriptor Over(RightsDescriptor role)
        {
            var result = new RightsDescriptor(rolename ?? role?.rolename);
            foreach (var f in Flags)
                f.SetValue(result, f.GetValue(this) ?? (role == null ? null : f.GetValue(role)));
            return result;
        }

        public override string ToString() =>
            new XElement("role", new XAttribute("name", rolename ?? ""),
                Flags.Where(f => f.GetValue(this) != null).Select(f => new XAttribute(f.Name, (bool)f.GetValue(this) ? "true" : "false"))).ToString(SaveOptions.DisableFormatting);

        public static bool TryParse(string text, out RightsDescriptor result)
        {
            result = null;
            try
            {
                var e = XElement.Parse(text ?? "");
                if (e.Name != "role") return false;
                result = new RightsDescriptor((string)e.Attribute("name"));
                foreach (var f in Flags)
                    if (e.Attribute(f.Name) is { } a)
                        f.SetValue(result, bool.Parse(a.Value));
                return true;
            }
            catch (Exception e) when (e is System.Xml.XmlException or FormatException)
            {
                return false;
            }
        }

        public static RightsDescriptor Parse(string text) =>
            TryParse(text, out var result) ? result : new RightsDescriptor { Invalid = true };
    }
}
