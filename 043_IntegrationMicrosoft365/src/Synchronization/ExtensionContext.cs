/*
 * Gathers, once from the given DNs, the friendly-name sets for the click-to-talk and web-meeting
 * properties; UpdateExtension passes both sets to FriendlyNameGenerator.InitFriendlyNames when it
 * fills in a new extension.
 */
using System.Collections.Generic;

using ExtensionUtils;

using SOLLAVEX.Configuration;


namespace Integration.Microsoft365.Synchronization
{
	public class ExtensionContext
	{
		public ExtensionContext(IEnumerable<DN> dns)
		{
			this.C2CNames = FriendlyNameGenerator.GetFriendlyNames (dns, 
				FriendlyNameGenerator.Click2TalkPropertyName); 
			this.WebmeetingNames = FriendlyNameGenerator.GetFriendlyNames (dns, 
				FriendlyNameGenerator.WebmeetingPropertyName);
		}

		public HashSet<string> C2CNames
		{ 
			get; 
		}

		public HashSet<string> WebmeetingNames
		{
			get;
		}
	}
}
