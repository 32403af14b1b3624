using System.Diagnostics;
using System.Reflection;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part046;

/// <summary>
/// Runs veldeRia's Main (the call-flow service's host as the program builds it) on a task over the
/// run's app data folder, and takes hold of the host it builds (the hosting diagnostics event
/// "HostBuilt") to resolve its services and stop it.
/// </summary>
internal sealed class VeldeRiaHost : IAsyncDisposable, IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
{
    private readonly TaskCompletionSource<IHost> built = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<IDisposable> subscriptions = new();
    private Task main;

    public IHost Host { get; private set; }

    public IServiceProvider Services => Host.Services;

    public string LogFile => Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs", "veldeRia.log");

    /// <summary>Starts Main with the arguments and waits until the host has started.</summary>
    public static async Task<VeldeRiaHost> StartAsync(params string[] args)
    {
        InstallSampleIni();
        var host = new VeldeRiaHost();
        host.subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(host));
        var entry = Assembly.Load("veldeRia").GetType("_veldeRia.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        host.main = Task.Run(() => (Task)entry.Invoke(null, [args]));
        var first = await Task.WhenAny(host.built.Task, host.main, Task.Delay(30000));
        if (first != host.built.Task)
        {
            if (host.main.IsFaulted) await host.main;
            throw new TimeoutException("veldeRia's host was not built");
        }
        host.Host = host.built.Task.Result;
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(() => started.TrySetResult());
        if (await Task.WhenAny(started.Task, host.main, Task.Delay(30000)) != started.Task)
        {
            if (host.main.IsFaulted) await host.main;
            throw new TimeoutException("veldeRia's host did not start");
        }
        return host;
    }

    public T Resolve<T>() => Services.GetRequiredService<T>();

    /// <summary>Stops the host; Main returns.</summary>
    public async Task StopAsync()
    {
        if (main == null) return;
        await Host.StopAsync();
        await main.WaitAsync(TimeSpan.FromSeconds(30));
        main = null;
        subscriptions.ForEach(s => s.Dispose());
        // The program closed its connection to the configuration on stop; the tests go on with a
        // connection of their own.
        PhoneSystem.Reset("Backend.Tests", null, 0, null, null);
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    public static void InstallSampleIni()
    {
        var ini = Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils")))
            dir = dir.Parent;
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), ini, true);
    }

    void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "Microsoft.Extensions.Hosting")
            lock (subscriptions)
                subscriptions.Add(listener.Subscribe(this));
    }

    void IObserver<KeyValuePair<string, object>>.OnNext(KeyValuePair<string, object> e)
    {
        if (e.Key == "HostBuilt" && e.Value is IHost h)
            built.TrySetResult(h);
    }

    void IObserver<DiagnosticListener>.OnCompleted() { }

    void IObserver<DiagnosticListener>.OnError(Exception error) { }

    void IObserver<KeyValuePair<string, object>>.OnCompleted() { }

    void IObserver<KeyValuePair<string, object>>.OnError(Exception error) { }
}
