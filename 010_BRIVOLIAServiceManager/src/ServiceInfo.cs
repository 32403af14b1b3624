/*
 * A service of the phone system: its service name, the names shown to people, the start mode it is
 * installed with, and its executable relative to the bin folder (null where the service is
 * registered by its own installer). The static instances are the services the callers name;
 * ServiceManagerUtils.AllServices lists every known service in start order.
 */
using System.Runtime.InteropServices;

namespace _BRIVOLIA.ServiceManager;

public record ServiceInfo( string Name, string DisplayName, string Description, ServiceStartMode Start, string FileName )
{
    // The database service keeps the name its installer gives it on each platform.
    public static readonly ServiceInfo Database = new( RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) ? "postgresql" : "BRIVOLIA PhoneSystem Database Server",
        "Phone System Database Server", "Database of the phone system", ServiceStartMode.Automatic, null );
    public static readonly ServiceInfo Nginx = new( "nginx", "Phone System Web Server", "Web server in front of the web services", ServiceStartMode.Automatic, Path.Combine( "nginx", "nginx.exe" ) );
    public static readonly ServiceInfo CfgService = new( "CfgServ01", "Phone System Configuration Server", "Keeps the configuration of the phone system", ServiceStartMode.Automatic, null );
    public static readonly ServiceInfo CallManager = new( "CallManager01", "Phone System Call Manager", "Registers phones and trunks and routes the calls", ServiceStartMode.Automatic, null );
    public static readonly ServiceInfo MediaServer = new( "MediaServer01", "Phone System Media Server", "Carries the audio and video of the calls", ServiceStartMode.Automatic, null );
    public static readonly ServiceInfo Gateway = new( "BRIVOLIAGatewayService", "Phone System Messaging Gateway", "Bridges chats with outside messaging providers", ServiceStartMode.Automatic, null );
    public static readonly ServiceInfo QueueManager = new( "BRIVOLIAQueueManager01", "Phone System Queue Manager", "Runs the call queues", ServiceStartMode.Automatic, "WelleRia.exe" );
    public static readonly ServiceInfo CallFlow = new( "veldeRia01", "Phone System Call Flow Server", "Runs the call flow scripts", ServiceStartMode.Automatic, "veldeRia.exe" );
    public static readonly ServiceInfo Maintenance = new( "torreLin01", "Phone System Maintenance Service", "Background jobs of the phone system", ServiceStartMode.Automatic, "torreLin.exe" );
    public static readonly ServiceInfo Hotel = new( "BRIVOLIAHotelModule01", "Phone System Hotel Module", "Links the phone system to a hotel management system", ServiceStartMode.Automatic, "syleZa.exe" );
    public static readonly ServiceInfo ManagementConsole = new( "BRIVOLIAPhoneSystemMC01", "Phone System Management Console", "Web host of the management console and the API", ServiceStartMode.Automatic, "ManagementConsoleJS.exe" );
    public static readonly ServiceInfo ServerWatcher = new( "ServerWatcher01", "Phone System Event Notification Manager", "Watches the services and reports their events", ServiceStartMode.Automatic, null );
}
