/*
 * Adds ID and PIN values to the user-input loop, each read through a handler supplied from
 * outside.
 */
namespace CallFlow.CFD
{
	public class AuthenticationLoopComponent : UserInputLoopComponent
	{
		private StringExpressionHandler? idHandler;
		private StringExpressionHandler? pinHandler;

#pragma warning disable CA1062 // Validate arguments of public methods (myCall is checked by the caller)
		public AuthenticationLoopComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader) { }
#pragma warning restore CA1062 // Validate arguments of public methods

		public StringExpressionHandler IdHandler
		{
			set
			{
				idHandler = value;
			}
		}

		public StringExpressionHandler PinHandler
		{
			set
			{
				pinHandler = value;
			}
		}

		/// <summary>
		/// Each read calls the handler again, so two reads can differ if what the handler reads has
		/// changed; with no handler set, ID and PIN are empty strings.
		/// </summary>
		public string ID
		{
			get
			{
				if (idHandler != null)
				{
					return idHandler();
				}
				else
				{
					return string.Empty;
				}
			}
		}
		public string PIN
		{
			get
			{
				if (pinHandler != null)
				{
					return pinHandler();
				}
				else
				{
					return string.Empty;
				}
			}
		}
	}
}
