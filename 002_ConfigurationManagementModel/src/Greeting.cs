/*
 * Represents one voicemail greeting as a profile and a file name, and converts it to and from a
 * greeting element with profile and file attributes. The profile is written by display name and
 * read back through the inverse mapping, so ToXml and FromXML round-trip.
 */
using System;
using System.Xml.Linq;

namespace ConfigurationManagementModel
{
	public class Greeting
	{
		public static string GetProfileName(ProfileType profile)
		{
			switch (profile)
			{
				case ProfileType.Available:
					return "Available";
				case ProfileType.Away:
					return "Away";
				case ProfileType.OutOfOffice:
					return "Out of office";
				case ProfileType.Available2:
					return "Custom 1";
				case ProfileType.OutOfOffice2:
					return "Custom 2";
				case ProfileType.Default:
					return "default";
				default:
					throw new ArgumentException(string.Format("Invalid profile type {0}", profile));

			}
		}

		private static ProfileType GetProfileType(string profile)
		{
			// Matching is exact and case-sensitive, so "Default" or "custom 1" throws; these names
			// must stay in step with GetProfileName for stored greetings to load.
			switch (profile)
			{
				case "default":
					return ProfileType.Default;
				case "Available":
					return ProfileType.Available;
				case "Away":
					return ProfileType.Away;
				case "Out of office":
					return ProfileType.OutOfOffice;
				case "Custom 1":
					return ProfileType.Available2;
				case "Custom 2":
					return ProfileType.OutOfOffice2;
				default:
					throw new ArgumentException(string.Format("Invalid profile name {0}", profile));
			}
		}

		public ProfileType Type { get; set; }
		public required string FileName { get; set; }

		public XElement ToXml()
		{
			XElement ge = new XElement("greeting");
			ge.Add(new XAttribute("profile", GetProfileName(Type)));
			ge.Add(new XAttribute("file", FileName));
			return ge;
		}

		public static Greeting FromXML(XElement node)
		{
			// A missing profile or file attribute makes Attribute return null, and reading Value
			// then throws.
			return new Greeting()
			{
				Type = GetProfileType(node.Attribute("profile").Value),
				FileName = node.Attribute("file").Value
			};
		}

	}
}
