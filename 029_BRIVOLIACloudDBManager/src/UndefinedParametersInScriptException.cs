/*
 * Exception that carries a script's parameter usage report and the script name, and renders both
 * as text.
 */
using System;
using System.Resources;
using System.Security.Cryptography;
using IpUpdater;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using _BRIVOLIA.Tasks;

namespace _BRIVOLIACloudDBManager;

public class UndefinedParametersInScriptException : Exception
{
    public ParameterUsageReport Report { get; internal set; }
    public string ScriptName { get; internal set; }

    public override string ToString()
    {
        var str = new System.Text.StringBuilder();
        str.AppendFormat("Undefined parameters in script {0} :\n", ScriptName);
        foreach(var kvp in Report.Report)
        {
            // Prints only the first recorded position of each name, and lists every entry in the
            // report rather than only the Undefined view.
            str.AppendFormat("    {0}({1},{2})", kvp.Key, kvp.Value[0].line, kvp.Value[0].column);
        }
        return str.ToString();
    }
}
