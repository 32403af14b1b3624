/*
 * Keeps one script runner for the phone system: the constructor creates it at once, a
 * config-server listener replaces it on connect and disposes it on disconnect, and Dispose
 * releases both. A resolve hook loads missing assemblies through the scripting host, and
 * ScriptLogConsole prefixes each script log message with its log id.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;
using SOLLAVEX.Configuration;
using static CallFlow.ScriptingHost;

namespace CallFlowCore
{
    public sealed class ScriptingService : IDisposable
    {
        PsTypeEventListener<PhoneSystem> serverConnectionListener;
		ScriptRunner scriptRunner;
		ILoggerFactory loggerFactory;

		internal void ServerConnected(PhoneSystem ps)
		{
			scriptRunner?.Dispose();
			scriptRunner = new ScriptRunner(ps, loggerFactory);
		}


		internal void ServerUpdated(PhoneSystem ps)
		{
		}


		internal void ServerDisconnected(PhoneSystem ps, int y)
		{
			scriptRunner?.Dispose();
			scriptRunner = null;
		}

		Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{


			var assemblyName = new AssemblyName(args.Name).Name;

			try
			{
				return CallFlow.ScriptingHost.TryLoadAssembly(assemblyName);
			}
			catch
			{
				// Any load failure returns null, which tells the runtime this handler could not
				// resolve the assembly.
				return null;
			}
		}


		public ScriptingService(IPhoneSystem ps, ILoggerFactory loggerFactory)
		{
			this.loggerFactory = loggerFactory;
			loggerFactory.CreateLogger<ScriptingService>().LogInformation($"Assembly load report:\n    {{Assemblies}}", string.Join("\n    ", CallFlow.ScriptingHost.AssemblyLoadReport()));

			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			ps.InitializeStatistics("S_QCALLDIALOG");
			serverConnectionListener = new PsTypeEventListener<PhoneSystem>("CFGSERVER");

			// Only the update, connect and disconnect handlers are given; the other two slots are
			// null.
			serverConnectionListener.SetTypeHandler(ServerUpdated, ServerConnected, ServerDisconnected, null, null);

			scriptRunner = new ScriptRunner(ps, loggerFactory);

		}

		public void Dispose()
		{
			// The listener goes first, so no connect event can create a runner after the current
			// one is released.
			serverConnectionListener?.Dispose();
			AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
			scriptRunner?.Dispose();
			scriptRunner = null;

		}
	}

	class ScriptLogConsole : Microsoft.Extensions.Logging.ILogger
	{
		private IScriptHostLogObject logObject;
		private Microsoft.Extensions.Logging.ILogger logger;

		public ScriptLogConsole(IScriptHostLogObject logObject, Microsoft.Extensions.Logging.ILogger logger)
		{
			this.logObject = logObject;
			this.logger = logger;
		}

		public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			if (IsEnabled(logLevel))
			{
				Func<TState, Exception, string> f = (_TState, _Exception) => {
					// The wrapper ignores its own arguments and formats the captured state and
					// exception, joined to the log id by a hyphen.
					return $"{logObject.LogID}-{formatter(state, exception)}";
				};
				logger.Log(logLevel, eventId, state, exception, f);

			}
		}


		public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
		{
			return logger.IsEnabled(logLevel);
		}

		public IDisposable BeginScope<TState>(TState state)
		{
			return logger.BeginScope(state);
		}
	}

}
