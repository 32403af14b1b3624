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

	/// <summary>
	/// The parsed command line of the installer and of the web configuration tool. ParseError
	/// holds the text of the first argument that could not be read.
	/// </summary>
	public class CommandLineArguments {
		public bool Help { get; set; }
		public string ParseError { get; set; }
		public string AnswersFilePath { get; set; }
		public bool NoLogo { get; set; }
		public bool RegenerateNginxConfig { get; set; }
		public bool RenewCertificates { get; set; }
		public bool PbxUpdate { get; set; }
		public string InstallationMode { get; set; }
		public bool Multiinstance { get; set; }
		public string AppBin { get; set; }
		public string AppData { get; set; }
		public int? WebWizardPortNumber { get; set; }
		public string WebWizardRootBasePath { get; set; }
		public bool NoBrowser { get; set; }
		public string[] Args { get; set; } = [];

		/// <summary>
		/// Hands the folders, the instance mode and the arguments (to pass on to the web
		/// configuration tool) to the settings of the run.
		/// </summary>
		public void MoveToSetupSettings(SetupSettings settings) {
			settings.AppBin = AppBin;
			settings.AppData = AppData;
			settings.Multiinstance = Multiinstance;
			settings.ApplicationStartArgs = Args;
		}
	}
}
