/*
 * Mirrors the credentials of every external line whose WEBRTC_ACTIVE_BRIDGE property is "1" into a
 * JSON file under the app-data bin path. StartAsync builds the in-memory map from the current
 * lines, writes the file once and then subscribes to line-change notifications. The handler edits
 * that same map and rewrites the whole file whenever an entry is added, changed or removed.
 * StopAsync only unsubscribes, so the file keeps its last contents. Every write serialises the
 * full map, never a single change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;
using _torreLin.ObjectModelManager;

namespace _torreLin
{
    internal class GsConfigUpdater: IHostedService
    {
        private IPhoneSystem phoneSystem;
        private IObjectModelManager manager;
        private readonly string configFile;
        /// <summary>
        /// Bridge credentials keyed by external line ID. It is the only data UpdateConfigFile
        /// serialises, and both StartAsync and the change handler edit it in place.
        /// </summary>
        private Dictionary<int, WmBridgeCreds> _bridges;

        public GsConfigUpdater(IPhoneSystem phoneSystem, IObjectModelManager objectModelManager)
        {
            this.phoneSystem = phoneSystem;
            manager = objectModelManager;
            configFile = Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAGatewayService.config.json");
            _bridges = new Dictionary<int, WmBridgeCreds>();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Only lines whose WEBRTC_ACTIVE_BRIDGE property is exactly "1" are taken.
            using (var lines = phoneSystem.GetExternalLines().GetDisposer(x => x.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1"))
            {
                // The map is replaced wholesale, and ToDictionary throws if two lines share an ID.
                // Every entry points at the same loopback MyPhone endpoint; only the user (the
                // line number) and the password differ per line.
                _bridges = lines.ToDictionary(x => x.ID, x => new WmBridgeCreds
                {
                    MyPhoneUri = "http://127.0.0.1:5004/MyPhone/MPWebService.asmx",
                    User = x.Number,
                    Password = x.AuthPassword
                });

                // The file is written even when no line qualifies, which gives {"Bridges": []}.
                UpdateConfigFile();
            }

            // Subscribing only after the initial write means the handler always starts from a
            // fully built map.
            manager.ExternalLineChanged += Instance_ExternalLineChanged;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ignores events for other entity types. A delete removes the entry by record ID. An add
        /// or update of a flagged line either patches user and password in place or adds a new
        /// entry, and the file is rewritten only when something actually differed. A line whose
        /// flag is not "1" is removed from the map if present. Exceptions are logged and swallowed, so one
        /// bad notification does not break the subscription.
        /// </summary>
        private void Instance_ExternalLineChanged(NotificationEventArgs args, UpdateOperation op)
        {
            if (args.EntityName != nameof(DN))
            {
                return;
            }

            try
            {
                if (op == UpdateOperation.Deleted)
                {
                    // Remove returns false for lines that were never bridges, so no needless
                    // rewrite happens.
                    if (_bridges.Remove(args.RecID))
                    {
                        UpdateConfigFile();
                    }
                    return;
                }

                if (args.ConfObject is ExternalLine ext && ext.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1")
                {
                    if (_bridges.TryGetValue(args.RecID, out var wm))
                    {
                        if (wm.Password != ext.AuthPassword || wm.User != ext.Number)
                        {
                            wm.Password = ext.AuthPassword;
                            wm.User = ext.Number;
                            UpdateConfigFile();
                        }
                    }
                    else
                    {
                        _bridges.Add(args.RecID, new WmBridgeCreds
                        {
                            MyPhoneUri = "http://127.0.0.1:5004/MyPhone/MPWebService.asmx",
                            User = ext.Number,
                            Password = ext.AuthPassword
                        });
                        UpdateConfigFile();
                    }
                }
                else if (args.ConfObject is ExternalLine && _bridges.Remove(args.RecID))
                {
                    UpdateConfigFile();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            manager.ExternalLineChanged -= Instance_ExternalLineChanged;
            return Task.CompletedTask;
        }

        private void UpdateConfigFile()
        {
            // Produces {"Bridges": [ {MyPhoneUri, User, Password}, ... ]} from the map's values,
            // in the dictionary's enumeration order.
            var config = new JObject()
            {
                ["Bridges"] = JToken.FromObject(_bridges.Values),
            };

            // Whatever thread called in, including the one raising a line-change notification,
            // stays here until a write succeeds, at one attempt per second.
            while (!WriteConfig(config.ToString()))
            {
                // We do not have much choice, except to block here and retry, if the writing isn't successful.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Rotates the current file to .bak before writing, so after a successful call the .bak
        /// holds the previous contents. Any IO error is logged and reported as false, which makes
        /// UpdateConfigFile retry. If the failure comes after the move, the main file is absent
        /// until a later attempt writes it.
        /// </summary>
        private bool WriteConfig(string contents)
        {
            string backupFile = configFile + ".bak";
            try
            {
                if (File.Exists(backupFile)) {
                    File.Delete(backupFile);
                }

                if (File.Exists(configFile))
                {
                    File.Move(configFile, backupFile);
                }
                File.WriteAllText(configFile, contents);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
