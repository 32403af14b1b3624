/*
 * Holds one Autofac lifetime scope together with a flow's call context and resolves components
 * from it. It adds the context as typed parameters, so only the name, and optionally a
 * speech-to-text engine, comes from the caller.
 */
using Autofac;

namespace CallFlow.CFD
{
	/// <summary>
	/// Wraps an Autofac <see cref="ILifetimeScope"/> for CFD component resolution.
	/// All component constructors receive (name, callflow, myCall, logHeader) — this class
	/// passes the four context parameters automatically so callers provide only the component name.
	/// </summary>
	public sealed class CfdAppScope : IDisposable
	{
		/// <summary>
		/// Disposed by Dispose, at which point Autofac disposes the disposable instances it
		/// resolved from this scope.
		/// </summary>
		private readonly ILifetimeScope _scope;
		private readonly ICallflow _callflow;
		private readonly ICall _myCall;
		private readonly string _logHeader;

		internal CfdAppScope(ILifetimeScope scope, ICallflow callflow, ICall myCall, string logHeader)
		{
			_scope = scope;
			_callflow = callflow;
			_myCall = myCall;
			_logHeader = logHeader;
		}

		/// <summary>Creates a CFD component with the standard constructor signature. The two strings are
		/// passed by their parameter names (name, logHeader): typed parameters would give both the first.</summary>
		public T CreateComponent<T>(string name) where T : notnull
		{
			// T must be registered in the container, as CfdAutofacModule does for each component
			// type; Resolve throws for an unregistered type.
			return _scope.Resolve<T>(
				new NamedParameter("name", name),
				new TypedParameter(typeof(ICallflow), _callflow),
				new TypedParameter(typeof(ICall), _myCall),
				new NamedParameter("logHeader", _logHeader));
		}

		/// <summary>
		/// Creates a CFD component whose constructor also receives a speech-to-text engine.
		/// </summary>
		public T CreateComponent<T>(string name, AbsSpeechToTextEngine speechToTextEngine) where T : notnull
		{
			return _scope.Resolve<T>(
				new NamedParameter("name", name),
				new TypedParameter(typeof(ICallflow), _callflow),
				new TypedParameter(typeof(ICall), _myCall),
				new NamedParameter("logHeader", _logHeader),
				new TypedParameter(typeof(AbsSpeechToTextEngine), speechToTextEngine));
		}

		public void Dispose() => _scope.Dispose();
	}
}
