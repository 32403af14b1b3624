/*
 * IVR kinds: default, code-based, script-based and wakeup.
 */
namespace ConfigurationManagementModel
{
	public enum IVRType
	{
		Default = 0,
		CodeBased = 1,
		ScriptBased = 2,
		Wakeup = 3,
		Ivr,
		NonDirectDN,
		UngroupedFinalDestination,
		UngroupedStarter,
		WakeUp = Wakeup,
	}
}
