/*
 * Declares the command-line parser contract and small enums for IP registration, IP type, wizard
 * type and parameter type.
 */
namespace PostInstall {
	public interface IParametersParser {
		string GetHelp();

		CommandLineArguments Parse(string[] args);
	}
	
	public enum IPInRegistrationType {
		Default,
		Local,
		Specified,
	}

	public enum IpType {
		Static,
		Dynamic,
	}

	/// <summary>
	/// IpSelectType and WizardType have no access modifier, so they are internal to this assembly.
	/// </summary>
	enum IpSelectType {
		Autodetected,
		FromList,
		Manually
	}

	enum WizardType {
		Web,
		Console,
	}

	public enum ParameterType {
		String,
		Int32,
	}
}
