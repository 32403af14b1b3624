/*
 * Turns an unpacked update package into an ordered list of steps on the inherited _tasks list,
 * then runs them through the base class. BuildTasks first makes sure the four root folders end in
 * the platform's separator. It then appends steps in a fixed order: global Bin, global data and templates,
 * deletion of listed obsolete templates, the global database step, the per-instance copies and
 * deletions, and finally leftover config and .bak files. Each step gets this object as its owner.
 * Some steps also get earlier steps as constructor arguments, and each step's rollback path
 * mirrors the package layout under RollbackFolder. Start runs whatever BuildTasks queued, so
 * BuildTasks has to be called first.
 */
using System.Runtime.Versioning;
using _BRIVOLIA.ServiceManager;
using _BRIVOLIA.Tasks;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Path = System.IO.Path;
using Updater2Db;

namespace Updater2;

/// <summary>
/// The attribute makes the platform analyzer warn about calls from code not marked for Windows; the
/// paths built here follow the Windows folder layout.
/// </summary>
[SupportedOSPlatform("windows")]
internal class UpdateManager : TasksProcessor
{
    /// <summary>
    /// Handed unchanged to the global database step, the only place it is used.
    /// </summary>
    private readonly IDbUpdate _updateInfoExtractor;
    /// <summary>
    /// Also passed only to the global database step, together with the update info source.
    /// </summary>
    private readonly IServiceManager _serviceManager;

    /// <summary>
    /// Relative paths under a Templates folder, grouped by subfolder (phones, provider, crm). The
    /// same list is applied twice: once under the global data folder and once under the instance
    /// data folder. Path.Combine builds each entry with the platform separator, so "provider" plus
    /// "fonia.pv.xml" becomes provider\fonia.pv.xml on Windows.
    /// </summary>
    private readonly string[] _obsoleteTemplates =
    [
        Path.Combine("phones", "snomM.ph.xml"),
        Path.Combine("phones", "yealink.W52.ph.xml"),
        Path.Combine("phones", "gigasetn510dect.ph.xml"),
        Path.Combine("phones", "panasonic_kt500.ph.xml"),
        Path.Combine("provider", "fonia.pv.xml"),
        Path.Combine("provider", "fonia.png"),
        Path.Combine("provider", "voip-unlimited.pv.xml"),
        Path.Combine("provider", "voip-unlimited.png"),
        Path.Combine("provider", "techtitters.pv.xml"),
        Path.Combine("provider", "techtitters.png"),
        Path.Combine("provider", "appia.pv.xml"),
        Path.Combine("provider", "appia.png"),
        Path.Combine("provider", "3starsnet.pv.xml"),
        Path.Combine("provider", "3starsnet.png"),
        Path.Combine("provider", "500.png"),
        Path.Combine("provider", "500.pv.xml"),
        Path.Combine("provider", "awantel.png"),
        Path.Combine("provider", "awantel.pv.xml"),
        Path.Combine("provider", "axialys.png"),
        Path.Combine("provider", "axialys.pv.xml"),
        Path.Combine("provider", "babytel.png"),
        Path.Combine("provider", "babytel.pv.xml"),
        Path.Combine("provider", "beyontel.png"),
        Path.Combine("provider", "beyontel.pv.xml"),
        Path.Combine("provider", "bluefaceitaly.pv.xml"),
        Path.Combine("provider", "broadvox.png"),
        Path.Combine("provider", "broadvox.pv.xml"),
        Path.Combine("provider", "broadvoxgoanywhere.pv.xml"),
        Path.Combine("provider", "innosoft.png"),
        Path.Combine("provider", "innosoft.pv.xml"),
        Path.Combine("provider", "inphonex.png"),
        Path.Combine("provider", "inphonex.pv.xml"),
        Path.Combine("provider", "internode.png"),
        Path.Combine("provider", "internode.pv.xml"),
        Path.Combine("provider", "ippi.png"),
        Path.Combine("provider", "ippi.pv.xml"),
        Path.Combine("provider", "maingate.png"),
        Path.Combine("provider", "maingate.pv.xml"),
        Path.Combine("provider", "mediatel.png"),
        Path.Combine("provider", "mediatel.pv.xml"),
        Path.Combine("provider", "mknetzdienste.png"),
        Path.Combine("provider", "mknetzdienste.pv.xml"),
        Path.Combine("provider", "nettel.png"),
        Path.Combine("provider", "nettel.pv.xml"),
        Path.Combine("provider", "nucall.png"),
        Path.Combine("provider", "nucall.pv.xml"),
        Path.Combine("provider", "optimum.png"),
        Path.Combine("provider", "optimum.pv.xml"),
        Path.Combine("provider", "peoplefone.pv.xml"),
        Path.Combine("provider", "peoplefoneat.pv.xml"),
        Path.Combine("provider", "peoplefonede.png"),
        Path.Combine("provider", "prionet.png"),
        Path.Combine("provider", "prionet.pv.xml"),
        Path.Combine("provider", "secnet.png"),
        Path.Combine("provider", "secnet.pv.xml"),
        Path.Combine("provider", "sigmavoip.png"),
        Path.Combine("provider", "sigmavoip.pv.xml"),
        Path.Combine("provider", "sis.png"),
        Path.Combine("provider", "sis.pv.xml"),
        Path.Combine("provider", "telematica.png"),
        Path.Combine("provider", "telematica.pv.xml"),
        Path.Combine("provider", "vodafoneicelandipbased.pv.xml"),
        Path.Combine("provider", "vodafoneipde.xml"),
        Path.Combine("provider", "vozelia.png"),
        Path.Combine("provider", "vozelia.pv.xml"),
        Path.Combine("provider", "w3tel.png"),
        Path.Combine("provider", "w3tel.pv.xml"),
        Path.Combine("provider", "widevoip.png"),
        Path.Combine("provider", "widevoip.pv.xml"),
        Path.Combine("provider", "xeloq.png"),
        Path.Combine("provider", "xeloq.pv.xml"),
        Path.Combine("provider", "faktortel.png"),
        Path.Combine("provider", "faktortel.pv.xml"),
        Path.Combine("provider", "g12.png"),
        Path.Combine("provider", "g12.pv.xml"),
        Path.Combine("provider", "p1.png"),
        Path.Combine("provider", "p1.pv.xml"),
        Path.Combine("provider", "cloudco.png"),
        Path.Combine("provider", "cloudco.pv.xml"),
        Path.Combine("provider", "partnernetwerk.png"),
        Path.Combine("provider", "partnernetwerk.pv.xml"),
        Path.Combine("provider", "deutschetelefon.pv.xml"),
        Path.Combine("provider", "deutschetelefon.png"),
        Path.Combine("provider", "qsc.png"),
        Path.Combine("provider", "qsc.pv.xml"),
        Path.Combine("provider", "qscconnectR.pv.xml"),
        Path.Combine("provider", "tele2.pv.xml"),
        Path.Combine("provider", "neural.pv.xml"),
        Path.Combine("provider", "neural.png"),
        Path.Combine("provider", "techsitters.pv.xml"),
        Path.Combine("provider", "techsitters.png"),
        Path.Combine("provider", "vanilla.pv.xml"),
        Path.Combine("provider", "vanilla.png"),
        Path.Combine("provider", "voipinnovations.pv.xml"),
        Path.Combine("provider", "telecom_italia.pv.xml"),
        Path.Combine("provider", "netsip.pv.xml"),
        Path.Combine("provider", "ucreseller.pv.xml"),
        Path.Combine("provider", "winet.pv.xml"),
        Path.Combine("provider", "winet.png"),
        Path.Combine("provider", "motto.pv.xml"),
        Path.Combine("provider", "motto.png"),
        Path.Combine("provider", "phonectas.png"),
        Path.Combine("provider", "phonectas.pv.xml"),
        Path.Combine("provider", "broadvoice.png"),
        Path.Combine("provider", "mcn.png"),
        Path.Combine("provider", "mcn.pv.xml"),
        Path.Combine("provider", "brokerteam.png"),
        Path.Combine("provider", "brokerteam.pv.xml"),
        Path.Combine("provider", "ntsdirect.pv.xml"),
        Path.Combine("provider", "n2net.pv.xml"),
        Path.Combine("provider", "coeosiptrunk.pv.xml"),
        Path.Combine("provider", "nexmo.pv.xml"),
        Path.Combine("provider", "nexmo.png"),
        Path.Combine("provider", "fusionconnectip.pv.xml"),
        Path.Combine("provider", "fusionconnectreg.pv.xml"),
        Path.Combine("provider", "fusionconnect.png"),
        Path.Combine("provider", "simwoodwholesale.pv.xml"),
        Path.Combine("provider", "ringlogix.pv.xml"),
        Path.Combine("provider", "skypeforsip.pv.xml"),
        Path.Combine("provider", "skype.png"),
        // And now for IP Templates
        Path.Combine("provider", "ikb.pv.xml"),
        Path.Combine("provider", "k2systems.pv.xml"),
        Path.Combine("provider", "gntel.pv.xml"),
        Path.Combine("provider", "intellinet.pv.xml"),
        Path.Combine("provider", "net2phone.pv.xml"),
        Path.Combine("provider", "net2phone.png"),
        Path.Combine("provider", "timewarnercable.pv.xml"),
        Path.Combine("provider", "timewarnercable.png"),
        Path.Combine("provider", "att.pv.xml"),
        Path.Combine("provider", "att.png"),
        Path.Combine("provider", "ironton.pv.xml"),
        Path.Combine("provider", "ironton.png"),
        Path.Combine("provider", "3stelefonia.pv.xml"),
        Path.Combine("provider", "voipgate.pv.xml"),
        Path.Combine("provider", "voipgate.png"),
        Path.Combine("provider", "connectingproject.pv.xml"),
        Path.Combine("provider", "codepi.pv.xml"),
        Path.Combine("provider", "plusnet.pv.xml"),
        Path.Combine("provider", "voicemeupipbased.pv.xml"),
        Path.Combine("provider", "acetelecomvoicenet.pv.xml"),
        Path.Combine("provider", "alestra.pv.xml"),
        Path.Combine("provider", "aztelecom.pv.xml"),
        Path.Combine("provider", "broadvoice.pv.xml"),
        Path.Combine("provider", "businesstrunk.pv.xml"),
        Path.Combine("provider", "colt_siptrunking.pv.xml"),
        Path.Combine("provider", "commander.pv.xml"),
        Path.Combine("provider", "commssupply.pv.xml"),
        Path.Combine("provider", "commssupply.png"),
        Path.Combine("provider", "cox.pv.xml"),
        Path.Combine("provider", "cox.png"),
        Path.Combine("provider", "devoli.pv.xml"),
        Path.Combine("provider", "duocom.pv.xml"),
        Path.Combine("provider", "duocom.png"),
        Path.Combine("provider", "ecotel.pv.xml"),
        Path.Combine("provider", "fusion.pv.xml"),
        Path.Combine("provider", "fusion.png"),
        Path.Combine("provider", "hoiio.pv.xml"),
        Path.Combine("provider", "hoiio.png"),
        Path.Combine("provider", "inexio.pv.xml"),
        Path.Combine("provider", "ipdirections.pv.xml"),
        Path.Combine("provider", "ipdirections.png"),
        Path.Combine("provider", "iptelecom.pv.xml"),
        Path.Combine("provider", "linkt.pv.xml"),
        Path.Combine("provider", "mtt.pv.xml"),
        Path.Combine("provider", "mtt.png"),
        Path.Combine("provider", "mvoice.pv.xml"),
        Path.Combine("provider", "mvoice.png"),
        Path.Combine("provider", "myrepublic.pv.xml"),
        Path.Combine("provider", "myrepublic.png"),
        Path.Combine("provider", "nerim.pv.xml"),
        Path.Combine("provider", "netelip.pv.xml"),
        Path.Combine("provider", "netelip.png"),
        Path.Combine("provider", "netstream.pv.xml"),
        Path.Combine("provider", "netstream.png"),
        Path.Combine("provider", "nexphone.pv.xml"),
        Path.Combine("provider", "onecentral.pv.xml"),
        Path.Combine("provider", "onecentral.png"),
        Path.Combine("provider", "onenetglobal.pv.xml"),
        Path.Combine("provider", "orbtalk.pv.xml"),
        Path.Combine("provider", "plivo.pv.xml"),
        Path.Combine("provider", "questblue.pv.xml"),
        Path.Combine("provider", "seamless.pv.xml"),
        Path.Combine("provider", "signet.pv.xml"),
        Path.Combine("provider", "sipnet.pv.xml"),
        Path.Combine("provider", "sipnet.png"),
        Path.Combine("provider", "skyswitch.pv.xml"),
        Path.Combine("provider", "synelyans.pv.xml"),
        Path.Combine("provider", "talktalkbusiness.xml"),
        Path.Combine("provider", "talktalkbusiness.png"),
        Path.Combine("provider", "telcoinabox.pv.xml"),
        Path.Combine("provider", "telecomobject.pv.xml"),
        Path.Combine("provider", "telenet.pv.xml"),
        Path.Combine("provider", "telenet.png"),
        Path.Combine("provider", "telenor.pv.xml"),
        Path.Combine("provider", "telenor.png"),
        Path.Combine("provider", "thinktel.pv.xml"),
        Path.Combine("provider", "thinktel.png"),
        Path.Combine("provider", "unitel.pv.xml"),
        Path.Combine("provider", "unitel.png"),
        Path.Combine("provider", "voiptelitalia.pv.xml"),
        Path.Combine("provider", "voztelecom.pv.xml"),
        Path.Combine("provider", "voztelecom.png"),
        Path.Combine("provider", "vtx.pv.xml"),
        Path.Combine("provider", "ziggo.pv.xml"),
        Path.Combine("provider", "ziggo.png"),
        Path.Combine("provider", "viatel.pv.xml"),
        Path.Combine("crm", "SugarCRM.xml"),
        Path.Combine("crm", "Insightly.xml")
    ];

    /// <summary>
    /// The logger goes to the base TasksProcessor; the two services are only stored here for the
    /// database step created in BuildTasks.
    /// </summary>
    public UpdateManager(ILogger<UpdateManager> logger, IDbUpdate updateInfoExtractor, IServiceManager serviceManager)
        : base(logger)
    {
        _updateInfoExtractor = updateInfoExtractor;
        _serviceManager = serviceManager;
        // Invoker is an inherited member; it is replaced here before any task is built or run.
        Invoker = new ThreadPoolInvoker();
    }

    /// <summary>
    /// The four folders are required, so an object initializer must set them all. BuildTasks
    /// rewrites each one to end in the platform's separator, for example C:\Bin becomes C:\Bin\.
    /// </summary>
    public required string GlobalBinFolder { get; set; }
    public required string GlobalDataFolder { get; set; }
    public required string UpdatesFolder { get; set; }
    public required string RollbackFolder { get; set; }

    /// <summary>
    /// Appends tasks to _tasks and runs none of them. Each call appends another full set, since
    /// nothing here clears the list. Some target lists are taken from disk here rather than when a
    /// step runs: the provisioning subfolder and the .bak files. So they reflect the disk at build
    /// time.
    /// </summary>
    public void BuildTasks()
    {
        // The trailing separator matters where a root is used as a string on its own, as with
        // GlobalBinFolder for binCopy. Path.Combine adds a separator itself either way. The EndsWith
        // check keeps a second call from adding another one.
        if (!GlobalBinFolder.EndsWith(Path.DirectorySeparatorChar))
            GlobalBinFolder += Path.DirectorySeparatorChar;

        if (!GlobalDataFolder.EndsWith(Path.DirectorySeparatorChar))
            GlobalDataFolder += Path.DirectorySeparatorChar;

        if (!UpdatesFolder.EndsWith(Path.DirectorySeparatorChar))
            UpdatesFolder += Path.DirectorySeparatorChar;

        if (!RollbackFolder.EndsWith(Path.DirectorySeparatorChar))
            RollbackFolder += Path.DirectorySeparatorChar;

        // Global Programs\\Bin and direct subfolders

        var binCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "Programs", "Bin"),
            GlobalBinFolder)
        {
            RollbackFolder = Path.Combine(RollbackFolder, "Programs", "Bin"),
            _excludeFile = CopyFilesTask.TypicalExcludeFileForBinaries,
            _excludeSubDir = x => x.EndsWith("Codec", StringComparison.OrdinalIgnoreCase) || x.EndsWith("wwwroot", StringComparison.OrdinalIgnoreCase)
        };
        // Subfolders are skipped by suffix, so any directory whose path ends in Codec or wwwroot
        // is left out, e.g. Bin\VideoCodec too. The Codec and wwwroot folders are handled next by
        // their own clear-and-copy steps.
        _tasks.Add(binCopy);

        // Global Programs\\Bin\Codec folder: erase completely first !!!!!!!!

        var codecCopy = new ClearAndCopyFilesTask(this,
            Path.Combine(UpdatesFolder, "Programs", "Bin", "Codec"),
            Path.Combine(GlobalBinFolder, "Codec"))
        {
            RollbackFolder = Path.Combine(RollbackFolder, "Programs", "Bin", "Codec")
        };
        // Codec under Bin gets its own step with its own rollback folder, separate from the plain
        // copy of Bin.
        _tasks.Add(codecCopy);

        var binWwwrootCopy = new ClearAndCopyFilesTask(this,
            Path.Combine(UpdatesFolder, "Programs", "Bin", "wwwroot"),
            Path.Combine(GlobalBinFolder, "wwwroot"))
        {
            RollbackFolder = Path.Combine(RollbackFolder, "Programs", "Bin", "wwwroot")
        };
        // Same treatment for Bin\wwwroot, the other subfolder binCopy leaves out.
        _tasks.Add(binWwwrootCopy);

        // Global ProgramData\\Bin folder

        var dataBinCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Bin"),
            Path.Combine(GlobalDataFolder, "Bin"))
        {
            RollbackFolder = Path.Combine(RollbackFolder, "AppData", "Bin")
        };
        // Rollback paths mirror the package layout: AppData\Bin in the package maps to AppData\Bin
        // under RollbackFolder.
        _tasks.Add(dataBinCopy);

        // %ProgramData%\BRIVOLIA Phone System\Data\Http (wwwroot)

        var httpCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http"),
            Path.Combine(GlobalDataFolder, "Data", "Http"))
        {
            RollbackFolder = Path.Combine(RollbackFolder, "AppData", "Data", "Http"),
            _excludeFile = x => Path.GetFileName(x).Equals("config.json", StringComparison.OrdinalIgnoreCase),
            _excludeSubDir = x => x.EndsWith(Path.Combine("Http", "Templates", "gateway"), StringComparison.OrdinalIgnoreCase) ||
                                  x.EndsWith(Path.Combine("Http", "Templates", "fxs"), StringComparison.OrdinalIgnoreCase) ||
                                  x.EndsWith(Path.Combine("Http", "wwwroot"), StringComparison.OrdinalIgnoreCase)
        };
        // config.json is matched by file name alone, so an existing config.json at any depth under
        // Http is not overwritten. The gateway, fxs and wwwroot folders are left out here because
        // gatewayTemplatesCopy to httpWwwrootCopy replace them whole.
        _tasks.Add(httpCopy);

        var gatewayTemplatesCopy = new ClearAndCopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "gateway"),
            Path.Combine(GlobalDataFolder, "Data", "Http", "Templates", "gateway"))
        {
            RollbackFolder = Path.Combine(RollbackFolder, "AppData", "Data", "Http", "Templates", "gateway")
        };
        // The gateway templates are replaced as a unit rather than merged like the rest of Http.
        _tasks.Add(gatewayTemplatesCopy);

        var fxsTemplatesCopy = new ClearAndCopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "fxs"),
            Path.Combine(GlobalDataFolder, "Data", "Http", "Templates", "fxs"))
        {
            RollbackFolder = Path.Combine(RollbackFolder, "AppData", "Data", "Http", "Templates", "fxs")
        };
        _tasks.Add(fxsTemplatesCopy);

        // %ProgramData%\BRIVOLIA Phone System\Data\Http\wwwroot

        var httpWwwrootCopy = new ClearAndCopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "wwwroot"),
            Path.Combine(GlobalDataFolder, "Data", "Http", "wwwroot"))
        {
            RollbackFolder = Path.Combine(RollbackFolder, "AppData", "Data", "Http", "wwwroot"),
            _excludeSubDir = x => x.EndsWith(Path.Combine("Http", "wwwroot", "user_images"), StringComparison.OrdinalIgnoreCase)
        };
        _tasks.Add(httpWwwrootCopy);

        // Section to delete obsolete files

        var globalObsoleteTemplates = _obsoleteTemplates.Select(x => Path.Combine(GlobalDataFolder, "Data", "Http", "Templates", x));
        // Each relative entry is placed under the global templates folder, e.g.
        // provider\fonia.pv.xml becomes
        // <GlobalDataFolder>Data\Http\Templates\provider\fonia.pv.xml. The steps that write into
        // that tree, httpCopy to httpWwwrootCopy, are passed along with the list. The delete step is queued
        // after all of them.
        _tasks.Add(new DeleteFilesTask(this, globalObsoleteTemplates, httpCopy, gatewayTemplatesCopy, fxsTemplatesCopy, httpWwwrootCopy));

        // Removes the global Guides folder under Data\Http as a whole.
        _tasks.Add(new DeleteFolderTask(this, Path.Combine(GlobalDataFolder, "Data", "Http", "Guides")));

        // Then the database task

        var globalDbUpdate = new GlobalDbUpdateTask(_updateInfoExtractor, _serviceManager, this, binCopy)
        {
            Name = "Update Global DB task",
            Description = "Update Global DB task"
        };
        // Queued after every global file step and before any instance step. binCopy, the step that
        // copies the global Bin folder, is passed to it.
        _tasks.Add(globalDbUpdate);

        // All tasks for the Instance1

        var backupLocationInstance1 = Path.Combine(RollbackFolder, "Instance1");

        // The instance data root comes from PathUtils and is not normalized like the four
        // properties. Every use below goes through Path.Combine, which supplies the separator.
        var instanceProgramData = PathUtils.GetAppDataInstancePath();

        // Instance files come from the package's AppData\Instance1 tree. Their rollback copies go
        // under RollbackFolder\Instance1, kept apart from the global ones.
        var instanceDataCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Instance1", "Data"),
            Path.Combine(instanceProgramData, "Data"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "Data")
        };
        _tasks.Add(instanceDataCopy);

        var instanceBinCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Instance1", "Bin"),
            Path.Combine(instanceProgramData, "Bin"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "DataBin")
        };
        // The instance Bin rollback goes to a folder named DataBin, not Bin, under the Instance1
        // rollback folder.
        _tasks.Add(instanceBinCopy);

        // The source is the package's global templates folder, not an Instance1 folder. The
        // instance fxs templates therefore get the same content as fxsTemplatesCopy writes to the global
        // folder. instancePhonesCopy to instanceCrmCopy follow the same pattern for their subfolders.
        var instanceFxsCopy = new ClearAndCopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "fxs"),
            Path.Combine(instanceProgramData, "Data", "Http", "Templates", "fxs"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "Data", "Http", "Templates", "fxs")
        };
        _tasks.Add(instanceFxsCopy);

        var instancePhonesCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "phones"),
            Path.Combine(instanceProgramData, "Data", "Http", "Templates", "phones"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "Data", "Http", "Templates", "phones")
        };
        _tasks.Add(instancePhonesCopy);

        var instanceProviderCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "provider"),
            Path.Combine(instanceProgramData, "Data", "Http", "Templates", "provider"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "Data", "Http", "Templates", "provider")
        };
        _tasks.Add(instanceProviderCopy);

        var instanceMessagingCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "messaging"),
            Path.Combine(instanceProgramData, "Data", "Http", "Templates", "messaging"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "Data", "Http", "Templates", "messaging")
        };
        _tasks.Add(instanceMessagingCopy);

        var instanceGatewayCopy = new ClearAndCopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "gateway"),
            Path.Combine(instanceProgramData, "Data", "Http", "Templates", "gateway"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "Data", "Http", "Templates", "gateway")
        };
        _tasks.Add(instanceGatewayCopy);

        var instanceCrmCopy = new CopyFilesTask(this,
            Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "Templates", "crm"),
            Path.Combine(instanceProgramData, "Data", "Http", "Templates", "crm"))
        {
            RollbackFolder = Path.Combine(backupLocationInstance1, "Data", "Http", "Templates", "crm")
        };
        _tasks.Add(instanceCrmCopy);

        var instanceObsoleteTemplates = _obsoleteTemplates.Select(x => Path.Combine(instanceProgramData, "Data", "Http", "Templates", x));
        // The same obsolete list is applied under the instance templates folder. It is passed
        // instancePhonesCopy to instanceCrmCopy; instanceFxsCopy, the fxs replacement, is not among them.
        _tasks.Add(new DeleteFilesTask(this, instanceObsoleteTemplates, instancePhonesCopy, instanceProviderCopy, instanceMessagingCopy, instanceGatewayCopy, instanceCrmCopy));

        // Section to delete obsolete files

        var obsoleteLogs = new[]
        {
            Path.Combine(instanceProgramData, "Data", "Logs", "vce-resip.log")
        };

        // Removes one log file under the instance Data\Logs and passes instanceDataCopy, the step that copies
        // the instance Data folder containing it.
        _tasks.Add(new DeleteFilesTask(this, obsoleteLogs, instanceDataCopy));

        // The target is the first subdirectory listed under Interface\provisioning when BuildTasks
        // runs. Directory.GetDirectories throws if the provisioning folder itself is missing, so
        // the whole build stops before any step runs.
        // When there is no subdirectory yet, the step is not queued.
        var provSubDir = Directory.GetDirectories(Path.Combine(instanceProgramData, "Data", "Http", "Interface", "provisioning")).FirstOrDefault();
        if (provSubDir != null)
        {
            var provSubDirCopy = new CopyFilesTask(this,
                Path.Combine(UpdatesFolder, "AppData", "Data", "Http", "provsubdir"),
                provSubDir)
            {
                // The rollback copy is filed under the package folder name provsubdir, not under the
                // real subdirectory name.
                RollbackFolder = Path.Combine(backupLocationInstance1, "Data", "Http", "provsubdir")
            };
            _tasks.Add(provSubDirCopy);
        }

        // Queued after the provsubdir copy, so the instance webroot folder is removed late in the
        // instance sequence.
        _tasks.Add(new DeleteFolderTask(this, Path.Combine(instanceProgramData, "Data", "Http", "webroot")));

        // Section to delete obsolete files

        var obsoleteConfigs = new[]
        {
            "torreLin.exe.config",
            "CloudServicesWatcher.exe.config",
            "config.json",
            "Updater2.exe.config",
            "RestoreCmd.exe.config"
        };

        // The names are bare file names placed directly in the global Bin folder. This step is
        // queued after binCopy, the global Bin copy, has run.
        _tasks.Add(new DeleteFilesTask(this, obsoleteConfigs.Select(x => Path.Combine(GlobalBinFolder, x))));

        // Section for deleting any .bak files still around in the bin folder

        var backupFiles = Directory.GetFiles(GlobalBinFolder).Where(x => Path.GetExtension(x) == ".bak").ToArray();

        // Only top-level files of the Bin folder are listed, because GetFiles searches no
        // subfolders. The extension test uses ==, an ordinal comparison, so a file ending .BAK is
        // not matched.
        _tasks.Add(new DeleteFilesTask(this, backupFiles));
    }

    /// <summary>
    /// Starts the processing of the queued steps and returns when DoTasks returns. Any result or
    /// failure handling lies in the base class methods.
    /// </summary>
    public void Start()
    {
        // PrepareStart is inherited and is called before the steps are executed.
        PrepareStart();
        DoTasks();
    }
}
