/*
 * Implements IConsoleWrapper without a terminal. Every read returns the supplied default value at
 * once, or null for ReadLine, and every write goes to the logger instead of the screen. Key waits
 * and blank lines do nothing.
 */
using Microsoft.Extensions.Logging;
using PostInstall;

namespace PbxWebConfigTool
{
#pragma warning disable RS0016 // Add public types and members to the declared API
	internal sealed class FakeConsole : IConsoleWrapper
#pragma warning restore RS0016 // Add public types and members to the declared API
	{
		private readonly ILogger<FakeConsole> _logger;
        public FakeConsole(ILogger<FakeConsole> logger)
		{
			_logger = logger;
        }

        public int WindowWidth
		{
			// A fixed width of 100 gives callers that lay out text by window width a stable value.
			get { return 100; }
		}

		public void ReadKey()
		{ }

		public string ReadKeyAndWriteLine(string defaultValue)
		{
			return defaultValue;
		}


		/// <summary>
		/// ReadLine has no default value to return, unlike the other reads, so it returns null.
		/// </summary>
		public string? ReadLine() => null;

		public string ReadLineWithEsc(string defaultValue)
		{
			return defaultValue;
		}

		public string ReadPassword(string defaultValue)
		{
			return defaultValue;
		}

		public void Write(string message)
		{
			_logger.LogInformation("{Message}", message);
        }

		public void WriteHighlight(string message)
		{
            // The prefix makes highlighted messages stand out in the log, where colour cannot be
            // shown.
            _logger.LogInformation("!!!!!!!!!!=========> {Message}", message);
        }

		public void WriteLine()
		{ }

		public void WriteLine(string message)
		{
            _logger.LogInformation("{Message}", message);
        }

		public void WriteRedAndUpperCase(string message)
		{
            // Red text becomes a Warning-level log entry; only the upper-casing is kept.
            _logger.LogWarning("{Message}", message.ToUpperInvariant());
		}
	}
}
