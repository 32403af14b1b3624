/*
 * Internal contract for the greeting file name kept per ProfileType, with Load and Save for the
 * greetings list.
 */
using System.Collections.Generic;

namespace ConfigurationManagementModel
{
	internal interface IExtensionGreetings
	{
		List<Greeting> Greetings { get; }

		string GetGreetingFileName(ProfileType profile);

		void Load();

		void Save();

		void SetGreetingFileName(ProfileType profile, string fileName);
	}
}
