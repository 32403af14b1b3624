/*
 * Builds the installer's Autofac container from a null logger factory, an open generic Logger<>
 * for every ILogger<T>, and the platform module. It then checks which implementations the
 * container resolves, that the Windows firewall throws here, and how the command-line parser
 * keeps, drops and rejects arguments. The expected types assume the tests run on Linux.
 */
using Autofac;
using IpUpdater;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PostInstall;
using PostInstall.Autofac;
using Xunit;

namespace Backend.Tests.Part026;

/// <summary>
/// The installer's platform layer as 069's Program registers it: the Linux implementations on this
/// machine, the command-line parser, and the Windows firewall writer refusing off Windows.
/// </summary>
public class PlatformSupportTests
{
    private static IContainer Container()
    {
        var builder = new ContainerBuilder();
        // Every logger resolves to a no-op through the null factory, so platform classes that take
        // an ILogger<T> can still be built.
        builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        builder.RegisterModule<PlatformSupportModule>();
        return builder.Build();
    }

    [Fact]
    public void Module_registers_the_linux_services_on_linux()
    {
        using var container = Container();

        Assert.IsType<LinuxFileSystem>(container.Resolve<IFileSystem>());
        Assert.Equal("/etc/hosts", container.Resolve<IFileSystem>().HostsFilePath);
        Assert.IsType<LinuxFirewall>(container.Resolve<IFirewall>());
        Assert.IsType<LinuxBrowserStarter>(container.Resolve<IBrowserStarter>());
        // Off Windows, the quick-edit switch reports false.
        Assert.False(container.Resolve<IConsoleEditMode>().SwitchOffQuickEditConsoleMode());
        Assert.IsType<IpService>(container.Resolve<IIpService>());
        // On Linux, adding a rule only has to complete without throwing.
        container.Resolve<IFirewall>().AddFirewallRule(5001, "rule");
    }

    [Fact]
    public void Windows_firewall_is_not_implemented_off_windows()
    {
        var firewall = new WindowsFirewall(NullLogger<WindowsFirewall>.Instance);

        Assert.Throws<NotImplementedException>(() => firewall.AddFirewallRule(5001, "rule"));
    }

    [Fact]
    public void Parser_reads_the_installer_and_web_tool_options_and_passes_on_all_but_port_and_browser()
    {
        using var container = Container();
        var parser = container.Resolve<IParametersParser>();

        // "--port 5015" and "-nobrowser" are consumed; the remaining arguments keep their order in
        // Args.
        var args = parser.Parse(["-answers", "/tmp/a.xml", "-NoLogo", "--port", "5015", "-nobrowser", "-mode", "multi"]);

        Assert.Null(args.ParseError);
        Assert.Equal("/tmp/a.xml", args.AnswersFilePath);
        Assert.True(args.NoLogo);
        Assert.Equal(5015, args.WebWizardPortNumber);
        Assert.True(args.Multiinstance);
        Assert.Equal(["-answers", "/tmp/a.xml", "-NoLogo", "-mode", "multi"], args.Args);
    }

    [Theory]
    [InlineData("-unknown")]
    [InlineData("-answers")]
    [InlineData("-port", "70000")]
    public void Parser_reports_a_bad_command_line(params string[] argv)
    {
        // The parser is built directly, without the container. The cases are an unknown switch, a
        // switch with no value after it, and a port above 65535, and each only has to set
        // ParseError.
        var args = new ParametersParser().Parse(argv);

        Assert.NotNull(args.ParseError);
    }
}
