/*
 * Evaluates parsed template condition trees against a device and writes out the selected text.
 * EvaluationContext carries the device, template, extension, network type and file format, plus
 * variables stored from {SET $name=value} commands. TemplCondition nodes hold a type, a condition
 * string and start/end offsets into the template text, and Evaluate walks them recursively,
 * choosing an If body or its Else child. Selected text has its SET commands stripped and stored,
 * and then speed-dial key, queue ringtone and network placeholders are filled. FxsContext runs the
 * same evaluation for analog gateways, taking network values from the device's provisioning
 * settings.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using _BRIVOLIA.SBC;
using GenericUtilsNet;

namespace SOLLAVEX.Configuration.Templates;

/// <summary>Template evaluation context. Can serve for device (Fxs) or another goal (just for file) </summary>
internal class EvaluationContext
{
    public LocalPhoneDevice? LocalPhDev;
    public PhoneTemplate? Template;
    public Extension? Ext;
    public PhoneDevice? PhDev;
    /// <summary>
    /// The caller sets these fields before evaluation. sNetType is compared with network=
    /// conditions, and iNetType selects the branch in the base ProcessNetwContent.
    /// </summary>
    public string sNetType;
    public int iNetType;
    public bool IsEnterprise;
    public FileFormat FileFormat;

    public readonly string DialCodeProfile;
    public readonly string DialCodeQueueLogin;
    public readonly string DialCodeQueueLogout;

    /// <summary>
    /// ProcessVariables fills this as SET commands are met, so a $ condition sees only variables
    /// stored by text that was already evaluated in this context.
    /// </summary>
    public readonly Dictionary<string, string> Variables = new();
    public EvaluationContext()
    {
        // The three dial codes are read once per context and reused for every speed-dial key.
        DialCodeProfile = PhoneSystem.Root.GetParameterValue("DIALCODEPROFILE");
        DialCodeQueueLogin = PhoneSystem.Root.GetParameterValue("LOGGEDINQUEUE");
        DialCodeQueueLogout = PhoneSystem.Root.GetParameterValue("LOGGEDOUTQUEUE");
    }

    /// <summary>
    /// Surrounding whitespace, including line breaks, is part of the match and is removed together
    /// with the command.
    /// </summary>
    private static readonly Regex setr = new(@"\s*\{\s*SET\s+(?<cond>.+)\s*\}\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Stores each SET command in Variables and deletes it from contents in place, returning the
    /// same builder. A name that does not start with $ throws.
    /// </summary>
    public StringBuilder ProcessVariables(StringBuilder contents)
    {
        // check set commands
        MatchCollection setMatches = setr.Matches(contents.ToString());

        // Matches were found on a snapshot string, so each removal shifts the later indexes left,
        // and offset holds the length removed so far. For example, matches at 10 (length 20) and
        // at 50 are removed at 10 and then at 30.
        int offset = 0;
        for (int i = 0; i < setMatches.Count; i++)
        {
            Match match = setMatches[i];

            string[] pviar = match.Groups["cond"].Value.Trim().Split('=');
            if (!pviar[0].StartsWith('$')) throw new Exception("Wrong {SET ...} command at: " + match.Index);
            // Only the text between the first and second = is kept, and its surrounding quotes are
            // trimmed, so {SET $x="a"} stores a; a later SET of the same name overwrites it.
            Variables[pviar[0].Trim()] = pviar[1].Trim().Trim('"');

            // cut it from contents
            _ = contents.Remove(match.Index - offset, match.Length);
            offset += match.Length;
        }

        return contents;
    }

    /// <summary>
    /// True when the variable exists and its value equals one of the comma-separated entries of val
    /// after outer quotes are trimmed. For example, $line set to 2 matches "1,2". An unset variable
    /// gives false.
    /// </summary>
    public bool EvaluateVariable(string varname, string val)
    {
        if (!Variables.TryGetValue(varname, out string? varVal))
            return false;

        return val.Trim().Trim('"').Split(',').Contains(varVal);
    }

    /// <summary>
    /// Type 0 leaves the content unchanged. Type 1 fills the local SIP and RTP ports, type 2 the
    /// proxy manager host and port, and type 3 the SBC placeholders and %%pbx_ip%%, all from the
    /// remote SPM values. Any other number changes nothing.
    /// </summary>
    public virtual StringBuilder ProcessNetwContent(StringBuilder netContent)
    {
        LocalPhoneDevice ar = LocalPhDev!;
        int netType = iNetType;
        if (netType == (int)ProvType.LocalLan)
            return netContent;

        if (netType == (int)ProvType.RemoteExt)
        {
            netContent = netContent.Replace("%%phonesipport%%", ar.LocalSipPort.ToString());
            netContent = netContent.Replace("%%rtp_port_min%%", ar.LocalRTPPortStart.ToString());
            netContent = netContent.Replace("%%rtp_port_max%%", ar.LocalRTPPortEnd.ToString());
            // The count is the difference of the range ends, so 10000 to 10100 gives 100.
            netContent = netContent.Replace("%%rtp_port_count%%", (ar.LocalRTPPortEnd - ar.LocalRTPPortStart).ToString());
            return netContent;
        }
        if (netType == (int)ProvType.RemoteExtSipProxyMgr)
        {
            netContent = netContent.Replace("%%local_spm_ip%%", ar.RemoteSpmHost);
            netContent = netContent.Replace("%%local_spm_port%%", ar.RemoteSpmPort.ToString());
            return netContent;
        }
        if (netType == (int)ProvType.SBC)
        {
            netContent = netContent.Replace("%%local_sbc_ip%%", ar.RemoteSpmHost);
            netContent = netContent.Replace("%%local_sbc_port%%", ar.RemoteSpmPort.ToString());
            netContent = netContent.Replace("%%pbx_ip%%", ar.RemoteSpmHost);
            return netContent;
        }
        return netContent;
    }
}

/// <summary>
/// One node of the condition tree. start and end are offsets into the full template string passed
/// to Evaluate, and childs holds nested If, Else and Text nodes in template order.
/// </summary>
internal class TemplCondition
{
    internal TemplCondition? _parent;
    internal string condition = "";
    internal TCType type;
    internal int start;
    internal int end;

    internal List<TemplCondition> childs = new();

    private StringBuilder EvaluateIf(string contents, EvaluationContext ctx)
    {
        // An end of 0 is treated as unset, so the node's own text stops where its first child
        // starts.
        if (end == 0 && childs.Count > 0)
        {
            end = childs[0].start;
            if (childs[0].type == TCType.Else)
                end -= 6;  // subtract when this part is Else
        }
        StringBuilder res = new(contents.Substring(start, end - start));
        // Else children are skipped because Evaluate picks the Else branch only when the If
        // condition fails. All other children are evaluated and appended after the node's own
        // text.
        foreach (TemplCondition tc in childs)
        {
            if (tc.type != TCType.Else)
                _ = res.Append(tc.Evaluate(contents, ctx));
        }
        // SET commands in the node's own text are stored only after the children are appended, so
        // child conditions have already been checked without them.
        res = ctx.ProcessVariables(res);

        // An Else under a network condition has its network placeholders filled here, because
        // Evaluate fills them only for a matching If.
        if (type == TCType.Else)
        {
            if (_parent?.condition.StartsWith("network", StringComparison.OrdinalIgnoreCase) == true)
            {
                res = ctx.ProcessNetwContent(res);
            }
        }

        return res;
    }

    /// <summary>
    /// Fills the placeholders for speed-dial key blfnumber, which must exist in BLFS. %%blfN%%,
    /// %%blffirstnameN%% and %%blflastnameN%% get the label and names. Then every tag the template
    /// defines for this key type is replaced by its template value, with %%blfno%% and the name
    /// tags filled in.
    /// </summary>
    internal static StringBuilder HandleIfPart(StringBuilder IfPart, string blfnumber, PhoneTemplate? phTemplate, LocalPhoneDevice phDev, string logInToQueueVal, string logOutFromQueueVal, FileFormat fileFormat, string dialCodeProfile)
    {
        var blf = phDev.BLFS[blfnumber];

        var blfLabel = GetBlfFLName(out string fName, out string lName, blf, logInToQueueVal, logOutFromQueueVal, dialCodeProfile);
        IfPart = Replace(IfPart, $"%%blf{blfnumber}%%", blfLabel, fileFormat);
        IfPart = Replace(IfPart, $"%%blffirstname{blfnumber}%%", fName, fileFormat);
        IfPart = Replace(IfPart, $"%%blflastname{blfnumber}%%", lName, fileFormat);

        if (phTemplate.BLFTypeToBlfValues.TryGetValue(blf.Type, out Dictionary<string, string> dictValues))
        {
            foreach (var (tag, templValue) in dictValues)
            {
                var temp = new StringBuilder(templValue);
                temp = temp.Replace("%%blfno%%", blfLabel);
                temp = Replace(temp, "%%blffirstname%%", fName, fileFormat);
                temp = Replace(temp, "%%blflastname%%", lName, fileFormat);
                // %%blfno%% is inserted as it is, while the names pass through Replace and are
                // XML-escaped for Xml files.
                IfPart = IfPart.Replace($"%%{tag}%%", temp.ToString());
            }
        }

        return IfPart;
    }

    /// <summary>
    /// Returns the text to dial for a key and sets its first and last names according to the key
    /// type. The returned label defaults to BLFValue.
    /// </summary>
    internal static string GetBlfFLName(out string fName, out string lName, BLF blf, string logInToQueueVal, string logOutFromQueueVal, string dialCodeProfile)
    {
        fName = "";
        lName = "";
        var res = blf.BLFValue;

        switch (blf.Type)
        {
            // BLFValue is a Extension DN number value
            case BLFType.BLF:
            case BLFType.SpeedDial:
                try
                {
                    // A failed lookup leaves both names empty instead of failing the whole file;
                    // numbers that are not extensions also get empty names.
                    using var dn = PhoneSystem.Root.GetDNByNumber(blf.BLFValue);
                    if (dn is Extension ext)
                    {
                        fName = ext.FirstName;
                        lName = ext.LastName;
                    }
                    else
                    {
                        fName = string.Empty;
                        lName = string.Empty;
                    }
                }
                catch
                {
                    fName = string.Empty;
                    lName = string.Empty;
                }
                break;

            // BLFValue value is "n\ntext1\ntext2" where n - DN number, text1 - First, text2 - Last
            case BLFType.CustomSpeedDial:
                // For example, "101\nSales\nDesk" gives label 101, first name Sales and last name
                // Desk; missing parts become empty.
                var parts = blf.BLFValue.Split('\n');
                res = parts.Length > 0 ? parts[0] : "";
                fName = parts.Length > 1 ? parts[1] : "";
                lName = parts.Length > 2 ? parts[2] : "";
                break;

            // BLFValue is a X value where profone dialcode is dp+X
            case BLFType.ProfileStatus:
                // For example, BLFValue "*31" becomes dialCodeProfile followed by 1, with names
                // Pr: and Away.
                if (res.StartsWith("*3", StringComparison.Ordinal))  // BRIVOLIA DialCode Profile: *3
                    res = res[2..];

                res = dialCodeProfile + res;
                fName = "Pr:";
                lName = GetBLFProfName(blf.BLFValue);
                break;

            // BLFValue value is "SP123" where SP - SharedParking, 123 - numbers with parking slot text
            case BLFType.SharedParking:
                fName = "SP";
                // For example, SP123 gives last name 123 while the label stays SP123.
                lName = blf.BLFValue.Replace("SP", string.Empty);
                break;

            case BLFType.QueueLogin:
                fName = "Q:";
                // The key's id decides the direction, and the dial codes come from the parameters
                // read by the context.
                if (blf.BLFID.Equals("LOGGEDINQUEUE"))
                {
                    lName = "IN";
                    res = logInToQueueVal;
                }
                else
                {
                    lName = "OUT";
                    res = logOutFromQueueVal;
                }

                break;

            default:
                fName = string.Empty;
                lName = string.Empty;
                break;
        }

        return res;
    }

    private static string GetBLFProfName(string blfNo)
    {
        // Only the last character is checked. 0, 1 and 2 give fixed names, 3 uses CUSTOM1NAME and
        // anything else uses CUSTOM2NAME, each falling back to a fixed text when the parameter is
        // null.
        if (blfNo.EndsWith('0'))
            return "Available";
        if (blfNo.EndsWith('1'))
            return "Away";
        if (blfNo.EndsWith('2'))
            return "DND";

        return blfNo.EndsWith('3')
            ? PhoneSystem.Root.GetParameterValue("CUSTOM1NAME") ?? "Lunch"
            : PhoneSystem.Root.GetParameterValue("CUSTOM2NAME") ?? "Business Trip";
    }

    private static StringBuilder Replace(StringBuilder content, string templateTag, string value, FileFormat fileFormat)
    {
        // Only Xml files are escaped.
        bool escape = fileFormat == FileFormat.Xml;
        string val = value;
        if (escape)
            val = EscapeXml(val);

        return content.Replace(templateTag, val);
    }

    /// <summary>
    /// &amp; is replaced first, so the entities added after it are not escaped a second time.
    /// </summary>
    private static string EscapeXml(string xml) => xml.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

    /// <summary>
    /// Returns the text this node contributes. A Text node gives its slice with SET commands
    /// handled. An If node gives its body when the condition holds, otherwise its first Else
    /// child's body, otherwise an empty builder; other node types give an empty builder.
    /// </summary>
    internal StringBuilder Evaluate(string contents, EvaluationContext ctx)
    {
        if (type == TCType.Text)
        {
            StringBuilder res = new(contents.Substring(start, end - start));
            return ctx.ProcessVariables(res);
        }

        if (type == TCType.If)
        {
            if (condition.StartsWith("blf", StringComparison.OrdinalIgnoreCase))
            {
                // For example, blf5 looks up key "5"; a key the device lacks falls through to the
                // Else branch.
                string numb = condition.Substring(3);
                if (ctx.LocalPhDev!.BLFS.ContainsKey(numb))
                {
                    StringBuilder def = EvaluateIf(contents, ctx);
                    return HandleIfPart(def, numb, ctx.Template, ctx.LocalPhDev, ctx.DialCodeQueueLogin, ctx.DialCodeQueueLogout, ctx.FileFormat, ctx.DialCodeProfile);
                }
            }
            else if (condition.StartsWith("queuecrt", StringComparison.OrdinalIgnoreCase) && ctx.IsEnterprise)
            {
                // queuecrtN is 1-based and applies only to enterprise contexts: queuecrt1 selects
                // the first custom queue ringtone in the dictionary's enumeration order. The body
                // is kept only when the template gives a queueringtone value for that entry and
                // the queue number has an ALERT_ID property.
                if (int.TryParse(condition.AsSpan(8), out int ind))
                {
                    ind--;
                    if (ind >= 0 && ind < ctx.LocalPhDev!.CustomQueueRingtones?.Count)
                    {
                        var (key, value) = ctx.LocalPhDev.CustomQueueRingtones!.ElementAt(ind);
                        string? ringtone = ctx.Template!.QueueRingTones[value].FirstOrDefault(x => x.First == "queueringtone")?.Second;

                        if (!string.IsNullOrEmpty(ringtone))
                        {
                            string? idStr;
                            using (var q = PhoneSystem.Root.GetDNByNumber(key))
                                idStr = q?.GetPropertyValue("ALERT_ID");

                            if (!string.IsNullOrEmpty(idStr))
                            {
                                StringBuilder text = EvaluateIf(contents, ctx);
                                return text.Replace("%%queueid%%", idStr).Replace("%%queueringtonevalue%%", ringtone);
                            }
                        }
                    }
                }
            }
            else
            {
                // Conditions have the form name=value.
                string[] p = condition.Split('=');
                string[] stypeparts;

                if (p[0].Equals("ua", StringComparison.OrdinalIgnoreCase))
                {
                    string[] uas = p[1].Trim().Trim('"').Split(',');
                    // With no Template set, the context must be an FxsContext, so ua and model
                    // conditions use the gateway device's values; any other context type throws
                    // InvalidCastException.
                    var userAgent = ctx.Template?.UserAgent ?? ((FxsContext)ctx).Device.Model;
                    if (uas.Any(x => userAgent.Equals(x, StringComparison.OrdinalIgnoreCase)))
                        return EvaluateIf(contents, ctx);
                }
                else if (p[0].Equals("model", StringComparison.OrdinalIgnoreCase))
                {
                    string[] models = p[1].Trim().Trim('"').Split(',');
                    var model = ctx.Template?.Name ?? ((FxsContext)ctx).Device!.ModelName;
                    if (models.Any(x => model.Equals(x, StringComparison.OrdinalIgnoreCase)))
                        return EvaluateIf(contents, ctx);
                }
                else if (p[0].Equals("network", StringComparison.OrdinalIgnoreCase))
                {
                    // sNetType comes from the caller or, for FxsContext, from the provisioning
                    // method, for example LOCALLAN or SBC; the comparison ignores case.
                    if (ctx.sNetType.Equals(p[1], StringComparison.OrdinalIgnoreCase))
                    {
                        StringBuilder netContent = EvaluateIf(contents, ctx);
                        return ctx.ProcessNetwContent(netContent);
                    }
                }
                else if (p[0].Equals("makesbc", StringComparison.OrdinalIgnoreCase))
                {
                    if (ctx.LocalPhDev!.IsSBC)
                        return EvaluateIf(contents, ctx);
                }
                else if (p[0].Equals("rpslocal", StringComparison.OrdinalIgnoreCase))
                {
                    if (TemplatesFactory.UseLocalRps(PhoneSystem.Root))
                        return EvaluateIf(contents, ctx);
                }
                else if (p[0].StartsWith('$'))
                {
                    if (ctx.EvaluateVariable(p[0], p[1]))
                        return EvaluateIf(contents, ctx);
                }

                // This is also reached when an earlier keyword's test failed, but those names
                // never start with dnproperty or sysparam, so nothing more matches. A name such as
                // dnproperty.X compares property X, upper-cased, with the value and ignores case.
                stypeparts = p[0].Split('.');
                if (stypeparts[0].Equals("dnproperty", StringComparison.OrdinalIgnoreCase))
                {
                    // dnproperty conditions require Ext to be set.
                    if (ctx.Ext!.GetPropertyValue(stypeparts[1].ToUpperInvariant()) is { } id &&
                        id.Equals(p[1], StringComparison.OrdinalIgnoreCase))
                        return EvaluateIf(contents, ctx);
                }
                if (stypeparts[0].Equals("sysparam", StringComparison.OrdinalIgnoreCase))
                {
                    if (PhoneSystem.Root.GetParameterValue(stypeparts[1].ToUpperInvariant()) is { } id &&
                        id.Equals(p[1], StringComparison.OrdinalIgnoreCase))
                        return EvaluateIf(contents, ctx);
                }

            }

            // Any failed test, including an unknown condition name, ends here and uses the first
            // Else child if there is one.
            var elseTc = childs.FirstOrDefault(x => x.type == TCType.Else);
            if (elseTc != null)
                return elseTc.EvaluateIf(contents, ctx);
        }

        return new StringBuilder("");
    }

    /// <summary>
    /// Formats the type, condition and offsets, followed by each child's text on an indented line.
    /// </summary>
    public override string ToString()
    {
        var s = type.ToString() + ": " + condition + "(" + start + "," + end + ")";
        foreach (var tc in childs)
        {
            s += "\r\n   " + tc.ToString();
        }
        return s + "\r\n";
    }
}

/// <summary>
/// Evaluation context for an analog gateway. Network values come from the device's provisioning
/// settings instead of LocalPhDev, and sNetType is derived from the provisioning method at
/// construction.
/// </summary>
internal class FxsContext : EvaluationContext
{
    private readonly ISbcItemsManager SbcManager;

    public FxsContext(FxsTemplate template, MultiaccountDevice device, ISbcItemsManager sbcManager)
    {
        FxsTemplate = template;
        Device = device;
        SbcManager = sbcManager;
        // Any method other than the three remote ones maps to LOCALLAN, which is the value
        // network=LOCALLAN sections match.
        sNetType = device.Provisioning.Method switch
        {
            ProvType.RemoteExt => "REMOTESTUN",
            ProvType.RemoteExtSipProxyMgr => "REMOTESPM",
            ProvType.SBC => "SBC",
            _ => "LOCALLAN"
        };
    }

    public MultiaccountDevice Device { get; private set; }

    public FxsTemplate FxsTemplate { get; private set; }

    public override StringBuilder ProcessNetwContent(StringBuilder netContent)
    {
        MultiaccountDeviceProvisioning prov = Device.Provisioning;
        // Local provisioning leaves the content unchanged. The SBC branch needs the named SBC to
        // have a local IPv4 address; otherwise it throws UnknownSbcAddressException, naming the
        // SBC by its display name or its configured name.
        if (prov.Method is not ProvType.Local)
        {
            if (prov.Method == ProvType.RemoteExt)
            {
                netContent = netContent.Replace("%%phonesipport%%", prov.LocalSipPort.ToString());
                netContent = netContent.Replace("%%rtp_port_min%%", prov.LocalAudioPortStart.ToString());
                netContent = netContent.Replace("%%rtp_port_max%%", prov.LocalAudioPortEnd.ToString());
                netContent = netContent.Replace("%%rtp_port_count%%", (prov.LocalAudioPortEnd - prov.LocalAudioPortStart).ToString());
            }
            else if (prov.Method == ProvType.RemoteExtSipProxyMgr)
            {
                netContent = netContent.Replace("%%local_spm_ip%%", prov.RemoteFQDN);
                netContent = netContent.Replace("%%local_spm_port%%", prov.RemotePort.ToString());
            }
            else if (prov.Method == ProvType.SBC)
            {
                var sbc = SbcManager.Get(prov.SbcName);
                var ip = sbc?.LocalIPv4;
                if (string.IsNullOrEmpty(ip))
                {
                    throw new UnknownSbcAddressException(sbc?.DisplayName ?? prov.SbcName);
                }

                netContent = netContent.Replace("%%local_sbc_ip%%", ip);
                // The SBC port is always written as 5060.
                netContent = netContent.Replace("%%local_sbc_port%%", "5060");
            }
        }
        return netContent;
    }
}
