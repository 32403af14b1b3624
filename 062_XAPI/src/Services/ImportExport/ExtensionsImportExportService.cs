/*
 * Turns CSV rows into extension objects for a bulk update, and writes extensions back out as CSV.
 * ParseCsvAsync reads and checks the whole file first, maps header cells to column definitions
 * through ReadMapping, then passes each row to CreateExtension. CreateExtension validates the
 * number, department and role, applies every column through its validate and set delegates, and
 * calls SetPhone to attach a desk phone. SetPhone resolves a template; for simple imports
 * CreateFromXAPI builds the phone settings and may create an SBC, recording it in NewRouters and
 * RouterMac2Sbc. Both maps belong to the service instance and are shared by all rows. Export walks
 * the exportable columns and reads each value from a DN property, a reflected Extension property
 * or a column function.
 */
using ConfigurationManagementModel;
using CsvHelper;
using CsvHelper.Configuration;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using QuareZa;
using XAPI.Filters;
using _BRIVOLIA.SBC;

namespace XAPI.Services.ImportExport;

/// <summary>
/// The router maps are filled in the constructor and grow as rows create SBCs, so their contents
/// carry from one ParseCsvAsync call to the next on the same instance; the static maps are built
/// from reflection.
/// </summary>
public class ExtensionsImportExportService : IExtensionsImportExportService
{
    /// <summary>
    /// Maps a DN parameter name to its description; Initialize fills it, and since every
    /// constructor call reruns Initialize, the same keys are simply overwritten.
    /// </summary>
    private static readonly Dictionary<string, string> DNPropertyDescriptions = new();
    /// <summary>
    /// Public instance properties of Extension keyed by exact, case-sensitive name;
    /// ExtensionProperty columns look up their Parameter here on both import and export.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> ExtensionProps =
        ToDictionary(GetPublicProperties(typeof(Extension)));

    private readonly ILogger<ExtensionsImportExportService> logger;
    private readonly Func<IExtensionBulkUpdate> _bulkUpdateFactory;
    private readonly IPhoneTemplates TemplateService;
    private readonly ILicenseService LicenseService;
    private readonly IPhoneSystem _phoneSystemAccessor;
    private readonly IRpsService _rpsService;
    private readonly ISbcService _sbcService;
    private readonly ExtensionUtils.Tenants.ITenant _tenant;
    /// <summary>
    /// Numbers the automatic number search must skip: emergency numbers loaded at construction plus
    /// every number this instance creates during imports.
    /// </summary>
    private readonly List<string> _excludedNumbers = new();
    /// <summary>
    /// Loaded once at construction and used to check an imported language folder.
    /// </summary>
    private readonly PromptSet[] _promptsets;

    /// <summary>
    /// The key is the SBC name or the MAC address of its paired phone, value is the SBC entry name.
    /// </summary>
    private readonly Dictionary<string, string> RouterMac2Sbc = new();

    /// <summary>
    /// The key is MAC address, value is the name of the SBC entry created during the import.
    /// </summary>
    private readonly Dictionary<string, string> NewRouters = new();

    public ExtensionsImportExportService(ILogger<ExtensionsImportExportService> logger,
        IPhoneTemplates templateService, ILicenseService licenseService,
        IPhoneSystem phoneSystemAccessor, Func<IExtensionBulkUpdate> bulkUpdateFactory, 
        IRpsService rpsService, ISbcService sbcService, ExtensionUtils.Tenants.ITenant tenant)
    {
        // Initialize is static and fills the shared description map before any row is parsed.
        Initialize();
        _bulkUpdateFactory = bulkUpdateFactory;
        _phoneSystemAccessor = phoneSystemAccessor;
        this.logger = logger;
        this.TemplateService = templateService;
        LicenseService = licenseService;
        _rpsService = rpsService;
        _sbcService = sbcService;
        _tenant = tenant;

        // Prompt sets and emergency numbers are read only here, so later changes on the system are
        // not seen by this instance.
        _promptsets = _phoneSystemAccessor.GetPromptSets();
        _excludedNumbers.AddRange(_phoneSystemAccessor.GetEmergencyNumbers());

        // Uses _sbcService, _tenant and logger, so it must run after they are assigned above.
        InitRouterMapping();
    }

    /// <summary>
    /// Seeds RouterMac2Sbc with every SBC the tenant may see, keyed by its own name and also by its
    /// paired phone MAC when it has one, so a Router cell can hold either. Entries without a group
    /// count as accessible.
    /// </summary>
    private void InitRouterMapping()
    {
        foreach (var router in _sbcService.Entries)
        {
            if (router.Group == null || _tenant.IsGroupOwnedObjectAccessible(router.Group.Number))
            {
                RouterMac2Sbc.Add(router.Name, router.Name);

                // TryAdd keeps the first SBC seen for a MAC; a later SBC paired with the same MAC
                // is only logged.
                if (!string.IsNullOrEmpty(router.PhoneMAC) && !RouterMac2Sbc.TryAdd(router.PhoneMAC, router.Name))
                {
                    logger.LogWarning("Duplicate paired SBC found for MAC {PhoneMAC}: {Name}, {Router}",
                      router.PhoneMAC, router.Name, RouterMac2Sbc[router.PhoneMAC]);
                }
            }
        }
    }

    /// <summary>
    /// Builds the name lookup behind ExtensionProps; Add throws if two properties carry the same
    /// name.
    /// </summary>
    private static Dictionary<string, PropertyInfo> ToDictionary(PropertyInfo[] props)
    {
        var dict = new Dictionary<string, PropertyInfo>(props.Length);

        foreach (var p in props)
        {
            dict.Add(p.Name, p);
        }

        return dict;
    }

    /// <summary>
    /// For a class, reflection with these flags already returns inherited properties. For an
    /// interface, which does not expose its base interfaces' properties, the method walks the
    /// interface graph breadth-first and collects properties from each.
    /// </summary>
    private static PropertyInfo[] GetPublicProperties(Type type)
    {
        BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.Instance;
        if (type.IsInterface)
        {
            List<PropertyInfo> propertyInfos = new List<PropertyInfo>();
            List<Type> visitedInterfaces = new List<Type>();
            Queue<Type> queue = new Queue<Type>();
            // visitedInterfaces holds visited interfaces, so a base reached through two paths is queued only
            // once.
            visitedInterfaces.Add(type);
            queue.Enqueue(type);
            while (queue.Count > 0)
            {
                Type currentInterface = queue.Dequeue();
                Type[] interfaces = currentInterface.GetInterfaces();
                foreach (Type baseInterface in interfaces)
                {
                    if (!visitedInterfaces.Contains(baseInterface))
                    {
                        visitedInterfaces.Add(baseInterface);
                        queue.Enqueue(baseInterface);
                    }
                }

                // Each dequeued interface's properties are inserted at the front, so
                // base-interface properties end up before those of the interfaces derived from
                // them.
                IEnumerable<PropertyInfo> collection = currentInterface.GetProperties(bindingFlags).Where((PropertyInfo x) => !propertyInfos.Contains(x));
                propertyInfos.InsertRange(0, collection);
            }

            return propertyInfos.ToArray();
        }

        return type.GetProperties(bindingFlags);
    }

    /// <summary>
    /// Writes a header of column names, then one CRLF-terminated line per extension, leaving the
    /// stream open for the caller. Columns marked DoNotExport are dropped from both header and
    /// rows, so header and cell positions stay aligned.
    /// </summary>
    public async Task Export(IEnumerable<Extension> extensions, Stream outputStream, ICsvColumns csvColumns)
    {
        // One runtime serves all extensions and is handed to every function column.
        ExtensionsExportRuntime runtime = new ExtensionsExportRuntime(_phoneSystemAccessor);
        var columns = csvColumns.Columns.Where(x => !x.DoNotExport).ToList();
        await using var writer = new StreamWriter(outputStream, leaveOpen: true) { NewLine = "\r\n" };
        await writer.WriteLineAsync(string.Join(",", columns.Select(x => x.Name)));
        foreach (var ext in extensions)
        {
            string?[] source = columns.Select((col) =>
            {
                // A DN property that is null falls through to the empty string at the end.
                if (col.Type == ObjectType.DnProperty)
                {
                    string value = ((DN)ext).GetPropertyValue(col.Parameter);
                    if (value != null)
                    {
                        return value;
                    }
                }
                else if (col.Type == ObjectType.ExtensionProperty)
                {
                    // An unknown Parameter name also yields an empty cell.
                    if (ExtensionProps.TryGetValue(col.Parameter, out PropertyInfo? propertyInfo))
                    {
                        object? propertyValue = propertyInfo.GetValue(ext, null);
                        // Enums are written as their integer value and booleans as "1" or "0";
                        // ConvertType reads both forms back on import.
                        if (propertyValue is Enum)
                        {
                            return ((int)propertyValue).ToString();
                        }

                        if (propertyValue is bool)
                        {
                            return (!(bool)propertyValue) ? "0" : "1";
                        }

                        // A null property value gives a null cell.
                        return propertyValue?.ToString();
                    }
                }
                else if (col.Type == ObjectType.Function && col.GetFunction != null)
                {
                    return col.GetFunction(col, ext, runtime);
                }

                // Non-null cells go through EscapeForCSV; null cells stay null, and string.Join
                // writes them as empty fields between the commas.
                return string.Empty;
            }).Select((string? item) => (!(item == null)) ? CountryExitCodeConverter.EscapeForCSV(item) : null).ToArray();
            await writer.WriteLineAsync(string.Join(",", source));
        }
    }

    /// <summary>
    /// Assigns friendly names using the import's shared name and click-to-call id sets, then turns
    /// chat on only when the property has no value yet; an explicit value, including "0", is kept.
    /// </summary>
    private static void InitCallUsAndWebmeeting(ExtensionsImportContext importContext, Extension dn)
    {
        var callUsEnableChatParamName = DNExtension.DnCallUsEnableChat.Name;
        FriendlyNameGenerator.SetFriendlyNames(dn, importContext.FriendlyNames, importContext.C2CIDs);

        if (string.IsNullOrEmpty(dn.GetPropertyValue(callUsEnableChatParamName)))
        {
            dn.SetProperty(callUsEnableChatParamName, "1");
        }
    }

    /// <summary>
    /// Builds or reuses one extension from a CSV row and returns it, or adds an error line and
    /// returns null. The checks run in order: number, department, fetch or create, role, then each
    /// column. Any failure after creation removes a newly created extension again. Accepted and
    /// rejected numbers alike stay in importContext.Numbers, so later rows of the same file cannot
    /// reuse them.
    /// </summary>
    private Extension CreateExtension(ExtensionsImportRuntime context, ExtensionsImportContext importContext, string[] fields, int row,
        Dictionary<int, CsvColumn> columns, ParsingOptions options)
    {
        var number = string.Empty;
        var numberIdx = -1;
        // Without a Number column the number stays empty, and one is chosen automatically below.
        if (columns.Any(x => x.Value.Name.Equals("Number")))
        {
            var numberColumn = columns.First(x => x.Value.Name.Equals("Number"));
            numberIdx = numberColumn.Key;
            number = fields[numberIdx].Trim();
        }

        // The extension range of the tenant's own group, used both to choose a free number and to
        // check a given one.
        var numberRange = XAPI.Filters.DNCreateService.GetRangeForDnType(
            _phoneSystemAccessor.GetENL(),
            _tenant.MyGroup,
            DNType.Extension
            );

        if (number == string.Empty)
        {
            // An empty number takes the next free number in range, skipping _excludedNumbers; that
            // number joins _excludedNumbers only once an extension is created for it.
            number = XAPI.Filters.DNCreateService.GetNextAvailableDnInRange(numberRange, _phoneSystemAccessor, _excludedNumbers.ToArray());

            if (number == string.Empty)
            {
                context.Result.ErrorLines.Add(new(row, "Number", "WARNINGS.NO_MORE_NUMBERS_AVAILABLE")); ;
                return null;
            }
        }

        // The number must parse as an int and have exactly the configured length: with length 3,
        // "101" passes, while "1010" and "10a" are rejected.
        if (!int.TryParse(number, out _) || number.Length != context.ExtensionLength)
        {
            context.Result.ErrorLines.Add(new(row, "Number", $"Invalid extension number: {number}"));
            return null;
        }

        // Every row that passes these checks adds its number to importContext.Numbers below, so a
        // repeat in the file is caught here.
        if (importContext.Numbers.Contains(number))
        {
            context.Result.ErrorLines.Add(new(row, "Number", $"Extension already exists: {number}"));
            return null;
        }

        // A number outside the group's range is rejected, even when that extension already exists.
        if (!XAPI.Filters.DNCreateService.IsInRange(numberRange, number))
        {
            context.Result.ErrorLines.Add(new(row, "Number", $"Extension is not in range: {number}"));
            return null;
        }

        string error = null;
        string errorKey = null;
        bool created = false;
        bool eosColumnIsSet = false;

        // First throws when the mapping has no Department column. This happens outside the try
        // below, so ParseCsvAsync's catch ends the whole import.
        var departmentColumn = columns.First(x => x.Value.Name.Equals("Department"));
        var departmentIdx = departmentColumn.Key;
        string groupName = fields[departmentIdx].Trim();
        // The CSV shows the default department under its display name, which is mapped to the
        // internal group name here; the display name is kept for the error text.
        var isDefaultGroup = groupName == importContext.DefaultGroupName;

        if (isDefaultGroup)
            groupName = "__DEFAULT__";

        if (string.IsNullOrEmpty(groupName))
        {
            context.Result.ErrorLines.Add(new(row, "Department", "Department name should be specified"));
            return null;
        }

        // Group names are matched case-sensitively.
        var group = importContext.Tenant.Groups.FirstOrDefault(g => g.Name == groupName);
        if (group == null)
        {
            context.Result.ErrorLines.Add(new(row, "Department", $"Department doesn't exist: {groupName}"));
            return null;
        }

        if (!_tenant.IsGroupOwnedObjectAccessible(group.Number))
        {
            context.Result.ErrorLines.Add(new(row, "Department",
                $"Department is not accessible: {(isDefaultGroup ? importContext.DefaultGroupName : groupName)}"));
            return null;
        }

        // An existing extension with this number is updated in place. Otherwise a new one is
        // created in the chosen group, and created is set so that failure paths remove it.
        if (_phoneSystemAccessor.GetDNByNumber(number) is not Extension ext)
        {
            ext = ExtensionHelper.CreateExtension(number, importContext.Tenant, group);
            created = true;
            _excludedNumbers.Add(number);
        }

        // Recorded before the role and column checks, so a row that fails later still blocks its
        // number for the rest of the file.
        importContext.Numbers.Add(number);

        //If the file contains a role value.
        if (columns.Any(x => x.Value.Name.Equals("Role")))
        {
            var roleColumn = columns.First(x => x.Value.Name.Equals("Role"));
            var roleIdx = roleColumn.Key;
            var role = fields[roleIdx].Trim();

            // An empty role skips the role checks.
            if (role != "")
            {
                XAPI.Models.XRights rights = FriendlySlimCsvColumns.ParseRights(role);

                // When ParseRights returns null, no role checks run here.
                if (rights != null)
                {
                    // Rejects a role name with no known index, and a role the current tenant may
                    // not grant to this extension.
                    bool invalidRole = GroupHelper.RoleIndex(rights.RoleName) == -1;
                    bool isAllowedRole = _tenant.IsSetRoleAllowed(ext, rights.RoleName);

                    if ((invalidRole) || !isAllowedRole)
                    {
                        context.Result.ErrorLines.Add(new(row, invalidRole ? "Invalid role" : "Privilege escalation detected", rights.RoleName));

                        // Only an extension created for this row is removed; an existing one is
                        // only disposed.
                        if (created) _phoneSystemAccessor.RemoveDN(ext);

                        ext.Dispose();
                        return null;
                    }

                    // Remembered for the EmailAddress check, which runs later in the column loop.
                    eosColumnIsSet = (rights.RoleName == "system_owners");

                    //If the Role = Observers
                    if (rights.RoleName == "observers")
                    {
                        //Stop later column update mapping
                        fields[roleIdx] = "";
                    }
                }
            }
        }

        // From here on, any failure disposes the extension and removes it if it was created for
        // this row.
        try
        {
            // Columns are applied in dictionary order; the first failing column stops the loop and
            // is the only error reported for the row.
            foreach (var column in columns)
            {
                var col = column.Value;
                // The number was handled above and is never written as a property.
                if (column.Key == numberIdx)
                    continue;

                try
                {
                    var field = "";
                    // A row shorter than the header gives an empty field here rather than an
                    // exception.
                    if (column.Key < fields.Length)
                    {
                        field = fields[column.Key].Trim();
                    }

                    // A validation function rejects the field by returning a non-empty message
                    // key, which becomes the row's error.
                    if (col.ValidateFunction != null)
                    {
                        var res = col.ValidateFunction(col, ext, field, context);
                        if (!string.IsNullOrEmpty(res))
                        {
                            error = col.Name;
                            errorKey = res;
                            break;
                        }
                    }

                    //System owners must have an e-mail address, or else the row is rejected.
                    if (col.Name == "EmailAddress" && eosColumnIsSet & String.IsNullOrEmpty(field))
                    {
                        error = col.Name;
                        errorKey = "WARNINGS.XAPI.REQUIRED";
                        break;
                    }

                    if (col.Type == ObjectType.DnProperty)
                    {
                        if (col.SetFunction != null)
                        {
                            col.SetFunction(col, ext, field, context);
                        }
                        else
                        {
                            // Without a setter, the raw text is stored under Parameter, described
                            // by ParameterDefinitions or, failing that, by the column's old name.
                            if (!DNPropertyDescriptions.TryGetValue(col.Parameter, out var description))
                                description = col.OldName;

                            ext.SetProperty(col.Parameter, field, PropertyType.Value, description);
                        }
                    }
                    else if (col.Type == ObjectType.ExtensionProperty)
                    {
                        // An unknown Parameter leaves pInfo null, so ConvertType returns null and
                        // nothing is set. A conversion error, such as "abc" for an int property,
                        // throws and is caught below as this column's error.
                        ExtensionProps.TryGetValue(col.Parameter, out var pInfo);
                        var value = ConvertType(field, pInfo);
                        pInfo?.SetValue(ext, value, null);
                    }
                    else if (col.Type == ObjectType.Function)
                    {
                        if (col.SetFunction != null)
                        {
                            col.SetFunction(col, ext, field, context);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception from any column becomes the row's error, with its message as
                    // the key, just as a validator result would.
                    error = column.Value.Name;
                    errorKey = e.Message;
                    break;
                }
            }

            ImportError importError = null;
            if (error != null)
            {
                importError = new ImportError(row, error, errorKey);
            }
            else
            {
                // The caller's instance check runs only after every column has succeeded, on the
                // fully populated extension.
                ImportError? validationError = options.InstanceValidationFunc.Invoke(ext, row);
                if (validationError != null)
                {
                    importError = validationError;
                }
            }

            if (importError != null)
            {
                context.Result.ErrorLines.Add(importError);
                // Also drops any routes already queued for this extension.
                CleanupExtensionUpdate(ext, created, context);
                return null;
            }

            // Reached only by rows that passed every check, so a rejected row never takes a name
            // from the shared sets.
            if (options.InitFriendlyName)
            {
                InitCallUsAndWebmeeting(importContext, ext);
            }

            // Phone problems only add warnings; they never reject the extension.
            SetPhone(ext, importContext, context, options.SimpleImport);

            // Only an extension without a desk-phone password gets a generated one; an existing
            // password is kept.
            if (string.IsNullOrEmpty(ext.GetDeskphonePassword()))
            {
                ext.SetDeskphonePassword(PasswordGenerator.Deskphone());
            }
            ext.CurrentProfile = ext.FwdProfiles.FirstOrDefault(x => x.Name == "Available"); // normalize CurrentProfile value to be a member of FwdProfiles member

            // A language folder that matches no known prompt set, including an empty one, is
            // replaced by the department's prompt set.
            string language = ext.GetProperty<string>(DNExtension.DnPromptSetFolder);
            ext.SetPromptSet(_promptsets.Any(x => x.Folder == language) ? language : group.GetPromptSet(_phoneSystemAccessor)); // normalize language value

            //Voicemail
            if (ext.VMEnabled) ExtensionHelper.CreateVoicemailBox(_phoneSystemAccessor, number);
            return ext;
        }
        catch (Exception e)
        {
            // Failures after the column loop, such as in voicemail or prompt-set handling, land
            // here; the message goes in the column slot of the error line and the key is empty.
            logger.LogError("CreateExtension: {Message}", e.Message);
            context.Result.ErrorLines.Add(new(row, e.Message, string.Empty));
            CleanupExtensionUpdate(ext, created, context);
            return null;
        }
    }

    /// <summary>
    /// Undoes a failed row: drops routes queued for this extension, then removes the extension if
    /// it was created here. Matching keys are copied into a list first, because a dictionary cannot
    /// be changed while it is being enumerated.
    /// </summary>
    private void CleanupExtensionUpdate(Extension ext, bool created, ExtensionsImportRuntime context)
    {
        foreach (var val in context.Routes.Where(x => x.Value.Item2 == ext).Select(x => x.Key).ToList())
        {
            context.Routes.Remove(val);
        }

        if (created) _phoneSystemAccessor.RemoveDN(ext); // Will also Dispose extension
        ext.Dispose(); // In case we will not remove it
    }

    /// <summary>
    /// Attaches at most one phone from the row's PD0 values in context.Data. A Model14 value is
    /// taken as the display name. Otherwise a Model value is looked up by name and custom suffix.
    /// Explicit template columns then override both, and with no template file a vendor and model
    /// split from the display name go to FindMatchingTemplate. Any failure only adds a warning, and
    /// ext.PhoneDevices is then left unassigned.
    /// </summary>
    private void SetPhone(Extension ext, ExtensionsImportContext importContext, ExtensionsImportRuntime context, bool simpleImport)
    {
        // A row with no MAC value gets no phone.
        if (!context.Data.TryGetValue("PD0MAC", out string? value) || value == null)
        {
            return; // no phone to import
        }

        PhoneDevice phone = ext.CreatePhoneDevice();
        try
        {
            // Upper-cased once here; later map keys and the SBC comparison use this form.
            phone.MAC = value.ToUpperInvariant();

            if (context.Data.TryGetValue("PD0IP", out value))
            {
                phone.Interface = value;
            }

            // If the CSV Model is parsed, it's used to find a matching template.
            // Otherwise the template and custom template columns are checked first and provide compatibility with older CSV
            if (context.Data.TryGetValue("PD0Model14", out value))
            {
                phone.ProvisioningFilename2 = value;
            }
            else if (context.Data.TryGetValue("PD0Model", out value))
            {
                PhoneTemplate template = null;
                // The value is split at its last underscore into template name and custom file
                // name: "A B_x_y" gives name "A B_x" and custom file "y".
                string[] parts = value.Split('_');

                if (parts.Length > 1)
                {
                    string customFileName = parts[parts.Length - 1];
                    string modelName = value.Remove(value.LastIndexOf('_'));
                    template = TemplateService.GetPhoneTemplateByName(modelName, customFileName);
                }

                // Falls back to the whole value as a key into the import's template map, which
                // also covers values without an underscore.
                if (template == null)
                    importContext.Templates.TryGetValue(value, out template);

                if (template != null)
                {
                    if (template.TemplateType == TemplateType.deleted)
                    {
                        Warn(context, $"Template/model {value} is marked deleted");
                        return;
                    }

                    phone.TemplateFilename = template.ActualFileName;
                    phone.ProvisioningFilename2 = template.Name; // Name already includes Custom suffix
                    // "1" marks a custom template and "0" a stock one; a PD0CustomTemplate column
                    // can still override this below.
                    phone.ProvisioningFilename = template.IsCustom ? "1" : "0";
                }
            }

            // Explicit template columns take precedence over whatever the model lookup set.
            if (context.Data.TryGetValue("PD0Template14", out value))
            {
                phone.TemplateFilename = value;
            }

            if (context.Data.TryGetValue("PD0CustomTemplate", out value))
            {
                phone.ProvisioningFilename = value;
            }

            if (context.Data.TryGetValue("PD0PhoneSettings", out value))
            {
                phone.Settings = value;
            }

            PhoneTemplate match = null;
            // With no template file yet, the display name is split at its first space into vendor
            // and model: "vend X5 Pro" gives vendor "vend" and model "X5 Pro". A name with no
            // space cannot match.
            if (string.IsNullOrEmpty(phone.TemplateFilename))
            {
                int iSepPos = phone.ProvisioningFilename2.IndexOf(' ');
                if (iSepPos != -1)
                {
                    var vendor = phone.ProvisioningFilename2.Substring(0, iSepPos);
                    var model = phone.ProvisioningFilename2.Substring(iSepPos + 1).Trim();
                    match = FindMatchingTemplate(vendor, model);
                }

                if (match == null)
                {
                    Warn(context, $"Can't find matching template for {phone.ProvisioningFilename2}");
                    phone.Dispose();
                    return;
                }

                // The matched template's own display name and file name replace the CSV text.
                phone.ProvisioningFilename2 = match.GetDisplayName();
                phone.TemplateFilename = match.ActualFileName;
            }
            else if (!importContext.TemplateNames.Contains(phone.TemplateFilename)
                || !importContext.Templates.TryGetValue(phone.TemplateFilename + "_" + phone.ProvisioningFilename2, out match))
            {
                Warn(context, $"Extension {ext.Number}: phone template '{phone.TemplateFilename}' {phone.ProvisioningFilename2} not found for MAC {phone.MAC}");
                return;
            }

            // Deleted templates are never assigned.
            if (match.TemplateType == TemplateType.deleted)
            {
                Warn(context, $"Template/model {match.GetDisplayName()} is marked deleted");
                return;
            }

            // Simple imports build fresh settings from the template, which may create an SBC; if
            // that step fails the phone is skipped.
            if (simpleImport && !CreateFromXAPI(ext, context, ref value, phone, match))
                return;

            // The extension now owns the phone; clearing the local keeps the finally block from
            // disposing it.
            ext.PhoneDevices = new[] { phone };
            phone = null;
        }
        catch (Exception e)
        {
            // Any exception is reported in the result; an SBC created by this import for this
            // phone's MAC is deleted, and both router maps drop the MAC.
            context.Result.Exception = $"Exception when importing phone device for {ext.Number}: {e.ToString()}";
            if (NewRouters.Remove(phone.MAC, out var sbcName))
            {
                RouterMac2Sbc.Remove(phone.MAC);
                _sbcService.Delete(sbcName);
            }
        }
        finally
        {
            if (phone != null)
            {
                phone.Dispose();
            }
        }
    }

    /// <summary>
    /// Chooses, case-insensitively, a template whose display name starts with the vendor. An exact
    /// user-agent match returns at once. Otherwise the score is the user-agent length when the
    /// model contains the user agent, or the length of the vendor-stripped name when that name
    /// contains the model, whichever is larger. For model "t46u", user agents "t46" and "t4" score
    /// 3 and 2, so the first wins.
    /// </summary>
    private PhoneTemplate? FindMatchingTemplate(string vendor, string model)
    {
        // Both empty returns null; an empty vendor alone lets every template name pass the prefix
        // check.
        if (string.IsNullOrEmpty(model) && string.IsNullOrEmpty(vendor))
        {
            return null;
        }
        vendor = (vendor ?? "").ToLowerInvariant();
        model = model?.ToLowerInvariant() ?? "";

        PhoneTemplate? bestMatch = null;
        int bestMatchLen = 0;

        // Templates without a user agent are never candidates.
        foreach (PhoneTemplate template in TemplateService.Phones.Where(x => x.UserAgent != null))
        {
            var templateName = template.GetDisplayName().Trim().ToLowerInvariant();
            if (!templateName.StartsWith(vendor, StringComparison.Ordinal))
                continue;

            var userAgent = template.UserAgent.ToLowerInvariant();
            if (model.Equals(userAgent))
            {
                logger.LogTrace("IMPORT Exact match for {ModelName}: {DisplayName}", model, template.GetDisplayName());
                return template;
            }

            int matchLen = model.Contains(userAgent) ? userAgent.Length : 0;

            // An empty model is contained in every name, so the longest vendor-stripped name then
            // wins.
            string templateNoVendor = templateName.Replace(vendor, string.Empty).Trim();
            if (templateNoVendor.Contains(model) && templateNoVendor.Length > matchLen)
                matchLen = templateNoVendor.Length;

            // Strictly greater, so on equal scores the first template found stays.
            if (matchLen > bestMatchLen)
            {
                bestMatchLen = matchLen;
                bestMatch = template;
            }
        }

        logger.LogTrace("IMPORT Best partial match for {ModelName}: {DisplayName}", model, bestMatch?.GetDisplayName());
        return bestMatch;
    }

    /// <summary>
    /// Builds new phone settings from template defaults and row overrides, stores them as XML in
    /// phone.Settings and returns true; after a warning from the SBC step it returns false. Through
    /// ref it also overwrites the caller's value with the last cell it read.
    /// </summary>
    private bool CreateFromXAPI(Extension ext, ExtensionsImportRuntime context, ref string value, PhoneDevice phone, PhoneTemplate template)
    {
        var settings = LocalPhoneDevice.CreatePhoneDevice();

        // Each default is the first key of the template's map, or null when that map is empty.
        settings.DateFormat = template.DateFormats.Keys.FirstOrDefault();
        settings.TimeFormat = template.TimeFormats.Keys.FirstOrDefault();
        settings.Secret = LocalPhoneDevice.GenerateSecret();

        //Language
        if (context.Data.TryGetValue("PD0Language", out value))
        {
            settings.PhoneLanguage = value;
        }
        else
        {
            settings.PhoneLanguage = template.LangNameToVars.Keys.FirstOrDefault();
        }

        //ringtone
        if (context.Data.TryGetValue("PD0Ringtone", out value))
        {
            settings.RingTone = value;
        }
        else
        {
            settings.RingTone = template.RingTones.Keys.FirstOrDefault();
        }

        //QRingtone
        if (context.Data.TryGetValue("PD0QRingtone", out value))
        {
            settings.QueueRingTone = value;
        }
        else
        {
            settings.QueueRingTone = template.QueueRingTones.Keys.FirstOrDefault();
        }

        //Codecs
        int codecIdx = 1;
        // Default codecs fill priority slots "1", "2" and onward in order. A slot the template
        // lacks is skipped but still uses up its number, and a codec text not offered in its slot
        // is stored as null.
        foreach (string c in template.GetDefaultCodecSet())
        {
            var idx = codecIdx.ToString();
            if (template.CodecPrToCodecs.TryGetValue(idx, out var codecs))
            {
                var codec = codecs.Find(x => x.DisplayText == c);
                settings.Codecs[idx] = codec;
            }
            codecIdx++;
        }


        // A PD0SBC value switches provisioning to registrar. If it equals the phone's own MAC and
        // the template can act as an SBC, a new SBC is created and paired with the phone.
        // Otherwise the value must be an existing SBC name or paired MAC in RouterMac2Sbc.
        if (context.Data.TryGetValue("PD0SBC", out value))
        {
            // Falls back to the first group when the tenant has no group of its own.
            var group = _tenant.MyGroup ?? _tenant.GetAll<Group>().FirstOrDefault();
            settings.ProvisionType = ProvType.Registrar;
            // Case-insensitive comparison against the upper-cased MAC.
            if (template.CanBeSBC && string.Equals(value, phone.MAC, StringComparison.OrdinalIgnoreCase))
            {
                if (GroupExtension.IsSbcLimitReached(group, _sbcService))
                {
                    Warn(context, "WARNINGS.XAPI.TOO_MANY_SBC");
                    return false;
                }

                // Named after the model and extension, e.g. "Phone 5 (101)".
                var name = $"{phone.ProvisioningFilename2} ({ext.Number})";
                var router = _sbcService.Create(name, "", null, group, phone.MAC, ext.Number);
                // A null result is reported as already in use, and the phone is skipped.
                if (router == null)
                {
                    Warn(context, "WARNINGS.XAPI.ALREADY_IN_USE");
                    return false;
                }

                // Kept so that ParseCsvAsync can pass the new SBC names to the bulk update.
                NewRouters[phone.MAC] = router.Name;

                settings.IsSBC = true;
                settings.SbcName = router.Name;
            }
            else
            {
                if (!RouterMac2Sbc.TryGetValue(value, out var routerName))
                {
                    Warn(context, $"Extension {ext.Number}: no such router device found '{value}' for MAC {phone.MAC}");
                    return false;
                }
                // The phone is only attached to an existing SBC here; ProvisionType stays
                // registrar.
                settings.SbcName = routerName;
            }
        }


        // Registrar phones use the system's public FQDN, others the SIPDOMAIN2 parameter; either
        // replaces any PD0IP value set in SetPhone.
        if (settings.ProvisionType == ProvType.Registrar)
        {
            phone.Interface = CustomProperties.GetPBXPublicFQDN(_phoneSystemAccessor);
        }
        else
        {
            phone.Interface = _phoneSystemAccessor.GetParameterValue("SIPDOMAIN2");
        }

        // Registers the new SBC under the phone's MAC so that later rows whose Router cell holds
        // this MAC find it, which is why ParseCsvAsync orders those rows first.
        if (settings.IsSBC)
        {
            RouterMac2Sbc[phone.MAC] = settings.SbcName;
        }

        phone.Settings = settings.ToXml();
        return true;
    }

    /// <summary>
    /// Reads and checks every record before creating any extension, so a malformed line stops the
    /// import before any row is processed. Rows are then handled in order, each with a fresh
    /// runtime, and accepted extensions, new SBC names and the import's routes go into the returned
    /// update. Errors are written to result, and an update object is returned in every case.
    /// </summary>
    public async Task<IExtensionBulkUpdate> ParseCsvAsync(
        Stream csvStream,
        int? streamLimit,
        ExtensionsImportContext import,
        ImportResult result,
        ParsingOptions options)
    {
        var update = _bulkUpdateFactory();
        // With BadDataFound set to null, CsvHelper accepts stray quotes instead of raising an
        // error.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            BadDataFound = null
        };
        int fileLineNumber = 1;
        // The limit is measured in bytes read from this point, including the reader's read-ahead,
        // and is checked once per record.
        var streamPositionBeforeReading = csvStream.Position;
        // Disposing the reader also closes csvStream.
        using (var reader = new StreamReader(csvStream))
        using (var csv = new CsvReader(reader, config))
        {
            try
            {
                // The caller's function reads the header and checks the required columns; without
                // a HeaderRecord, ReadMapping throws.
                await options.RequiredColumnsFunc(csv);
                var columns = ReadMapping(csv.HeaderRecord, import.CsvColumns);
                // The MAC column may be named "MAC" or "MAC_0"; without either, duplicate checks
                // are off.
                var macColumn = columns.Where(x => x.Value.Name == "MAC" || x.Value.Name == "MAC_0").FirstOrDefault();
                var macIndex = macColumn.Value == null ? -1 : macColumn.Key;

                var macs = new HashSet<string>();
                var rows = new List<(int rowNum, string[] record)>();
                while (await csv.ReadAsync())
                {
                    if (streamLimit.HasValue
                        && csvStream.Position - streamPositionBeforeReading > streamLimit.Value)
                    {
                        throw new BadDataException(string.Empty, "WARNINGS.XAPI.FILE_IS_TOO_LARGE", csv.Context);
                    }

                    // Counts records, so a quoted field containing line breaks still adds one.
                    fileLineNumber++;

                    // Every record must have exactly as many fields as the header.
                    if (csv.Parser.Record?.Length != csv.HeaderRecord?.Length)
                        throw new BadDataException(string.Empty, "Missing or extra comma", csv.Context);

                    if (macIndex != -1)
                    {
                        // MACs are compared exactly as written, so case variants are not caught as
                        // duplicates; empty MACs may repeat.
                        if (!string.IsNullOrEmpty(csv.Parser.Record?[macIndex]) && !macs.Add(csv.Parser.Record[macIndex]))
                            throw new BadDataException(csv.HeaderRecord?[macIndex] ?? macIndex.ToString(), "Duplicate MAC in input file", csv.Context);
                    }

                    if (csv.Parser.Record != null)
                    {
                        rows.Add((fileLineNumber, csv.Parser.Record));
                    }
                    else
                    {
                        throw new BadDataException(string.Empty, "Record is null", csv.Context);
                    }
                }

                var routerColumn = columns.Where(x => x.Value.Name == "Router").ToArray();
                if (routerColumn.Length > 0)
                {
                    // Only the first Router column is used.
                    var index = routerColumn.First().Key;

                    // Only when some rows have a Router value
                    if (rows.Where(x => !string.IsNullOrEmpty(x.record[index])).Any())
                    {
                        // Rows whose Router equals their own MAC (new SBCs) are processed first
                        rows = rows.OrderByDescending(x => macIndex != -1 && x.record[index] == x.record[macIndex] ? 1 : 0).ToList();
                    }
                }

                // Read once and shared by all rows.
                var extLength = GetExtLength();
                foreach (var (rowNum, record) in rows)
                {
                    var row = rowNum;
                    var fields = record;
                    // A fresh runtime per row, while import and result are shared by every row.
                    var context = new ExtensionsImportRuntime(LicenseService, _tenant, extLength, import, result);
                    var ext = CreateExtension(context, import, fields, row, columns, options);
                    if (ext != null)
                        update.Extensions.Add(ext);
                }

                // NewRouters is never cleared here, so SBCs created by earlier calls on this
                // instance are included too.
                update.NewRouterSbcs = NewRouters.Values.ToList();
                update.LoadFrom(import.Routes);
            }
            catch (BadDataException exception)
            {
                // The line number and raw text of the bad record go into a single error line.
                result.ErrorLines.Add(new ImportError(fileLineNumber, "WARNINGS.CSV_LINE_CORRUPTED", exception.RawRecord)); // should be localized by client
            }
            catch (Exception e)
            {
                // Any other failure, including one escaping CreateExtension, ends the loop;
                // extensions added before it stay in the returned update.
                result.Exception = e.Message;
                logger.LogError("ParseCSVAsync: {Message}", e.Message);
            }
        }

        return update;
    }

    /// <summary>
    /// The configured extension length that every number must match.
    /// </summary>
    private int GetExtLength()
        => _phoneSystemAccessor.GetProperty<int>(ParameterDefinitions.ExtNoLength);

    /// <summary>
    /// Warnings never reject a row; they go to the result and to the log.
    /// </summary>
    private void Warn(ExtensionsImportRuntime context, string message)
    {
        context.Result.WarningLines.Add(new ImportWarning(message));
        logger.LogWarning("IMPORT {Message}", message);
    }

    /// <summary>
    /// Maps each header position to its column definition. When the first header cell is not an
    /// integer, cells are matched by current or old name, trimmed and case-sensitive, and unknown
    /// or deprecated names are left out so their cells are ignored. When the first cell is an
    /// integer, every defined column is placed at its DefaultPosition regardless of the header
    /// text.
    /// </summary>
    private static Dictionary<int, CsvColumn> ReadMapping(string?[]? fields, ICsvColumns csvColumns)
    {
        var columns = csvColumns.Columns;
        var result = new Dictionary<int, CsvColumn>(columns.Count);
        if (fields == null)
        {
            throw new InvalidOperationException("WARNINGS.WRONG_CSV_FILE_REQUIRED_COLUMNS_NOT_FOUND");
        }

        if (fields.Length == 0 || !int.TryParse(fields[0], out _))
        {
            int position = 0;
            foreach (var fld in fields)
            {
                var col = columns.FirstOrDefault((CsvColumn x) => x.Name.Equals(fld.Trim()) || x.OldName.Equals(fld.Trim()));
                if (col != null && !col.IsDeprecated)
                {
                    // Two header cells with the same name both map to that column.
                    result[position] = col;
                }
                position++;
            }
        }
        else
        {
            foreach (var column in columns)
            {
                // Columns sharing a DefaultPosition overwrite each other, and the last one wins.
                result[column.DefaultPosition] = column;
            }
        }

        // A header with no recognised column is rejected.
        if (result.Count < 1)
        {
            throw new InvalidOperationException("WARNINGS.WRONG_CSV_FILE_REQUIRED_COLUMNS_NOT_FOUND");
        }

        return result;
    }

    /// <summary>
    /// Collects name-to-description pairs from every public static field of ParameterDefinitions
    /// that holds a parameter object; they are used when storing raw DN properties.
    /// </summary>
    private static void Initialize()
    {
        foreach (FieldInfo fi in typeof(ParameterDefinitions).GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            if (fi.GetValue(null) is IParameterObj param)
                DNPropertyDescriptions[param.Name] = param.Description;
        }
    }

    /// <summary>
    /// Converts a CSV cell for a reflected property: strings pass through unchanged, int and enum
    /// text is parsed and throws when bad, and a null property gives null. Enum text may be a name
    /// or a number; a number with no defined member, such as "99", is rejected.
    /// </summary>
    private static object? ConvertType(string value, PropertyInfo? pInfo)
    {
        if (pInfo != null)
        {
            var extProp = pInfo;
            if (typeof(bool).Equals(extProp.PropertyType))
            {
                // Anything else, including "yes" or an empty cell, becomes false.
                return value.Equals("1") || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (typeof(int).Equals(extProp.PropertyType))
            {
                // Parses with the current culture and throws on empty text; the message becomes
                // the column's error.
                return int.Parse(value);
            }
            if (typeof(string).Equals(extProp.PropertyType))
            {
                return value;
            }
            var val = Enum.Parse(extProp.PropertyType, value);
            if (!Enum.IsDefined(extProp.PropertyType, val))
            {
                throw new Exception("WARNINGS.XAPI.INVALID");
            }
            return val;
        }
        return null;
    }
}
