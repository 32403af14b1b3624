/*
 * Keeps the media server's codec lists in BRIVOLIAPhoneSystem.ini in step with two system
 * parameters. Initialize writes once, then listens for parameter changes. A change to either
 * watched parameter re-arms a one-shot 500 ms timer, so a burst of changes gives one write.
 * WriteProc compares the current values with those last written. Only on a difference does it
 * patch the General section, save the file, remember the values and tell the media server to
 * reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using _torreLin.ObjectModelManager;
using GenericUtilsNet;
using IniParser;
using IniParser.Model;
using IpUpdater;
using LoggerNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _torreLin
{
    internal static class PhoneSystemExtensions
    {
        /// <summary>
        /// Signals the reload as a parameter update named MS_INIUPDATED with no value.
        /// </summary>
        internal static void NotifyMediaServer(this IPhoneSystem phoneSystem)
        {
            phoneSystem.NotifyParameterUpdate("MS_INIUPDATED", null);
        }
    }

    internal class PhoneSystemIni : IDisposable, IPhoneSystemIni
    { 
        private readonly Timer _tmIniGenerator;
        private readonly string _configFolder;
        private readonly IObjectModelManager objectModelManager;
        private readonly IPhoneSystem phoneSystem;
        private readonly ILogger<PhoneSystemIni> logger;

        private readonly string[] _paramsToCheck = { "MS_LOCAL_CODEC_LIST", "MS_EXTERNAL_CODEC_LIST" };
        /// <summary>
        /// Holds the values last written to the file, seeded with empty strings so every lookup
        /// finds a key; on the first run any non-empty value counts as a change.
        /// </summary>
        private Dictionary<string, string> _lastParamValues = new();
      
        public PhoneSystemIni(IObjectModelManager objectModelManager, IPhoneSystem phoneSystem, ILogger<PhoneSystemIni> logger)
        {
            _configFolder = PathUtils.GetAppDataBinPath();
            this.objectModelManager = objectModelManager;
            this.phoneSystem = phoneSystem;
            this.logger = logger;
            foreach (var paramName in _paramsToCheck)
            {
                _lastParamValues[paramName] = "";
            }
            // The timer is created disarmed, with no due time and no period, and fires only after
            // TriggerGenerate arms it.
            _tmIniGenerator = new Timer(WriteProc, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Initialize()
        {
            // Runs once directly before subscribing, so the file matches the current parameters
            // from the start.
            WriteProc(null);
            objectModelManager.ParameterChanged += Instance_ParameterChanged;
        }

        public void Dispose()
        {
            try
            {
                objectModelManager.ParameterChanged -= Instance_ParameterChanged;
                _tmIniGenerator.Change(Timeout.Infinite, Timeout.Infinite);
                _tmIniGenerator.Dispose();
            }
            catch
            {
            }
        }

        private void TriggerGenerate()
        {
            // Each call pushes the due time back: three changes 200 ms apart give one write 500 ms
            // after the last one.
            _tmIniGenerator.Change(500, Timeout.Infinite);
        }

        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op) // do not check op, get all Upd and Del.
        {
            Parameter p = (Parameter)args.ConfObject;
            if (_paramsToCheck.Contains(p.Name))
            {
                TriggerGenerate();
            }
        }

        private void WriteProc(object arg)
        {
            // Serialises the direct call from Initialize with the timer callbacks.
            lock (typeof(PhoneSystemIni))
            {
                try
                {
                    bool change = false;
                    Dictionary<string, string> newValues = new();
                    foreach (var paramName in _paramsToCheck)
                    {
                        newValues[paramName] = phoneSystem.GetParameterValue(paramName);
                        // Every parameter is still read after the first difference, so newValues
                        // is complete when it replaces the stored values.
                        if (!change && newValues[paramName] != _lastParamValues[paramName])
                        {
                            change = true;
                        }
                    }

                    if (change)
                    {
                        var path = _configFolder;
                        logger.LogInformation("Patching of BRIVOLIAPhoneSystem.ini is required");
                        var inifile = Path.Combine(path, "BRIVOLIAPhoneSystem.ini");
                        logger.LogInformation("Reading data from current BRIVOLIAPhoneSystem.ini");
                        IniData inidata;
                        var parser = new StreamIniDataParser();
                        using (var fs = File.OpenRead(inifile))
                        using (StreamReader sr = new StreamReader(fs))
                            inidata = parser.ReadData(sr) ?? throw new Exception("Error Reading BRIVOLIAPhoneSystem.ini");

                        var genSection = inidata.Sections["General"];
                        if (genSection == null)
                            throw new Exception("General section missing");
                        // Both keys are rewritten together, even when only one parameter changed.
                        genSection["LocalCodecs"] = newValues["MS_LOCAL_CODEC_LIST"];
                        genSection["ExternalCodecs"] = newValues["MS_EXTERNAL_CODEC_LIST"];

                        logger.LogInformation("Writing new data to BRIVOLIAPhoneSystem.ini");
                        inidata.Save(inifile, logger);
                        // Values are remembered only after the save succeeds; after a failure the
                        // old values stay, so the next trigger tries again.
                        _lastParamValues = newValues;

                        logger.LogInformation("Notify MediaServer to reload configuration");
                        phoneSystem.NotifyMediaServer();
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }
    }
}
