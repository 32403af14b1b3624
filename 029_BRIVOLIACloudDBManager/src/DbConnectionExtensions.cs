#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

#endregion

#pragma warning disable IDE0130 // Does not seem to work well in the multiproject solution. Namespace does not match the folder structure, we would need to move this file in order to resolve warning.
namespace _BRIVOLIACloudDBManager
#pragma warning restore IDE0130
{
    public static class DbConnectionExtensions
    {
        public static Dictionary<string, object> BuildParamsDictionary(Object CfgStruct)
        {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            if (CfgStruct == null)
            {
                return retval;
            }
            //1. Filter out properties that do not represent scripts values:
            IEnumerable<PropertyInfo> properties = CfgStruct.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (var x in properties)
            {
                if (x.GetCustomAttributes(typeof(ConfigurationScriptValueAttribute), false).Length > 0)
                {
                    //2. First of all, if this property is a rather complex type, it should resolve into its script values set
                    //Take the value
                    var val = x.GetValue(CfgStruct, null);
                    if (val != null)
                    {
                        //some properties can be even uninitialized - in this case we ignore them
                        Type valtype = val.GetType();
                        Dictionary<string, object> internal_params = null;
                        //null values are accepted only for strings
                        if (valtype == typeof(string) || valtype.GetTypeInfo().IsPrimitive || (internal_params = BuildParamsDictionary(x.GetValue(CfgStruct, null))).Count == 0)
                        {
                            retval[x.Name] = valtype == typeof(Boolean) ? ((Boolean)val ? "1" : "0") : val;
                        }
                        else
                        {
                            //Extend the parameters structure adding internal_params with some prefix
                            foreach (var y in internal_params)
                            {
                                retval[x.Name + "_" + y.Key] = y.Value;
                            }
                        }
                    }
                }
            }
            return retval;
        }

        private static string GetScriptResource(string id)
        {
            using (var reader = new StreamReader(typeof(CloudDBManager).GetTypeInfo().Assembly.GetManifestResourceStream("_BRIVOLIA.CloudDBManager.Resources.scripts." + id)))
            {
                return reader.ReadToEnd();
            }
        }

        private static void PrepareScript(out Dictionary<string, object> parameters, out string script, object configurationStructure, string scriptText, bool asResourceName)
        {
            parameters = BuildParamsDictionary(configurationStructure);
            script = PrepareScript(parameters, scriptText, asResourceName);
        }

        /// <summary>
        /// Replaces placeholders
        /// </summary>
        /// <param name="parameters">
        /// a dictionary of key-values, where keys are parameter names and values are their values! This list should contain ALL parameters used in the script!
        /// </param>
        public static string PrepareScript(Dictionary<string, object> parameters, string scriptText, bool asResourceName)
        {
            string script = asResourceName ? GetScriptResource(scriptText) : scriptText;
            //Check, that all parameter usages are valid
            //Check parameters
            ParameterUsageReport report = CheckScripts(script, parameters);
            if (report.Undefined.Count != 0)
            {
                throw new UndefinedParametersInScriptException()
                {
                    ScriptName = scriptText,
                    Report = new ParameterUsageReport() { Report = report.Undefined }
                };
            }
            // replace all occurrances in script with parameter values
            foreach (var par in parameters)
            {
                script = script.Replace(":{" + par.Key + "}", par.Value.ToString());
            }

            return script;

        }

        public static string PrepareScript(this IDBConnection connection, Dictionary<string, object> parameters, string scriptText, bool asResourceName) =>
            PrepareScript(parameters, scriptText, asResourceName);

        /// <summary>
        /// Executes a script with given parameters. Script might be loaded from a resource
        /// </summary>
        /// <param name="connection">
        /// is an opened database connection. It is used to execute a script
        /// </param>
        /// <param name="configurationStructure">
        /// is an object whose properties marked with ConfigurationScriptValue give all parameter replacements that could be used in the script.
        /// </param>
        /// <param name="scriptText">
        /// is text OR is a resource name, if asResourceName == true.
        /// Text or resource may contain place-holders, that are described in parameters
        /// Place-holder is constructed as :{parameter_name}
        /// </param>
        public static object ExecuteScript(this IDBConnection connection, object configurationStructure, string scriptText, bool asResourceName = true)
        {
            try
            {
                PrepareScript(out Dictionary<string, object> parameters, out string script, configurationStructure, scriptText, asResourceName);
                return connection.ExecuteScript(script, parameters);
            }
            catch (Exception x)
            {
                if (asResourceName)
                    throw new Exception("Error in " + scriptText + ": " + x.Message, x);
                else
                    throw;
            }
        }

        public static void Execute(this IDBConnection connection, object configurationStructure, string scriptText, Action<IRecord> receiver, bool asResourceName = true)
        {
            PrepareScript(out Dictionary<string, object> parameters, out string script, configurationStructure, scriptText, asResourceName);
            connection.Execute(script, parameters, receiver);
        }

        /// <param name="parameters">
        /// The set of used parameters. If it is empty, the function assumes, that no checks could be done
        /// </param>
        private static ParameterUsageReport CheckScripts(string script, Dictionary<string, object> parameters)
        {
            ParameterUsageReport retval = new ParameterUsageReport(parameters);
            if (parameters.Count == 0)
            {
                return retval;
            }
            //1. Check parameters
            int row = 0;
            bool multiline_comment = false;
            bool check_as_comment = true;
            foreach (string z in script.Split("\r\n", StringSplitOptions.None))
            {
                row++;
                //Process multiline comments and single line comments in SQL
                if (z.StartsWith("--", StringComparison.Ordinal))
                {
                    if (z.StartsWith("--STOP_REPLACEMENTS", StringComparison.Ordinal))
                    {
                        check_as_comment = false;
                    }
                    if (z.StartsWith("--START_REPLACEMENTS", StringComparison.Ordinal))
                    {
                        check_as_comment = true;
                    }
                    continue;
                }
                int wordstart = 1;
                if (z.StartsWith("/*", StringComparison.Ordinal))
                {
                    multiline_comment = z.IndexOf("*/", 2, StringComparison.Ordinal) < 0;
                }
                else
                {
                    if (z.StartsWith("*/", StringComparison.Ordinal))
                    {
                        wordstart += 2;
                        multiline_comment = false;
                    }
                    if (!multiline_comment && check_as_comment)
                    {
                        string[] ar = z.Split(':');
                        wordstart += ar[0].Length;
                        for (int i = 1; i < ar.Length; i++)
                        {
                            bool hasBraces = ar[i].StartsWith('{');
                            string[] s = ar[i].Substring(hasBraces ? 1 : 0).Split(hasBraces ? new char[] { '}' } : new char[] { '(', ',', ' ', '.', ')', ';', '=', '/', '\\', '\"', '\'' });
                            if (!string.IsNullOrWhiteSpace(s[0]))
                                retval.PutEntry(s[0], row, wordstart);
                            wordstart += ar[i].Length + 1;
                        }
                    }
                }
            }
            return retval;
        }
    }
}
