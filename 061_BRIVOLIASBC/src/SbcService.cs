/*
 * Public entry point for border-controller entries. It starts the tracker on construction, then
 * reads from and writes to the tracker's items manager. It looks entries up by link or local IPv4
 * address and creates new stored configurations with default settings. It also deletes and edits
 * entries, recording which fields changed, and pushes a generated configuration to a device.
 * Writes go to the stored statistics object and the in-memory table together.
 */
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System;

namespace _BRIVOLIA.SBC
{

    internal class SbcService : ISbcService
    {
        ISbcTraker _trackService;
        private readonly ILogger<SbcService> logger;

        public SbcService(ISbcTraker trackService, ILogger<SbcService> logger)
        {
            _trackService = trackService;
            this.logger = logger;
            // Tracking starts as soon as the service is constructed; with single-instance
            // registration this happens once.
            _trackService.Start();
        }


        public SBC ResolveSbcGeneric(string idOrIp)
        {
            // A name match wins; the address lookup runs only when no entry has that name, and an
            // empty value skips the name lookup.
            return this.ResolveSbcByLink(idOrIp) ?? this.ResolveSbcByIP(idOrIp);
        }

        private SBC ResolveSbcByLink(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            return Entries.FirstOrDefault(x => x.Name == id);
        }

        private SBC ResolveSbcByIP(string ip)
        {
            var items = Entries.Where(x => x.LocalIPv4 == ip).ToArray();
            // Exactly one match is required; two entries sharing an address return null and are
            // logged at trace level.
            if (items.Length == 1)
                return items[0];

            if (items.Length > 1)
            {
                logger.LogTrace("CfgNetworkDevicesProvider Can't resolve SBC by IP {Ip}: ambiguity", ip);
            }

            return null;
        }

        public IEnumerable<SBC> Entries => _trackService.SbcStateManager.GetAll();

        public SBC Get(string id)
        {
            return _trackService.SbcStateManager.Get(id);
        }

        public SBC Create(string name, string description, string password, Group group, string phoneMac, string phoneOwner)
        {

            // The duplicate check runs only when a MAC is given, so several entries without a MAC
            // may exist.
            if (phoneMac != null)
            {
                var checkDuplicateMac = Entries.FirstOrDefault(x => x.PhoneMAC == phoneMac);
                if (checkDuplicateMac != null)
                {
                    logger.LogError("Failed to create paired SBC '{Name}': there is already SBC bound to the MAC", name);
                    return null;
                }
            }
            // The new entry ID is a random 12-character alphanumeric string, also used as the
            // statistics key.
            string Id = PasswordGenerator.GenerateRandomPassword(12, 12, PasswordGenerationOptions.Alphanumerics);
            password ??= PasswordGenerator.DefaultPassword();


            // The statistics object opened with the new ID is disposed when the block ends,
            // whether or not the write succeeds.
            using (var sbc = PhoneSystem.Root.CreateStatistics("S_SBC", Id))
            {
                sbc["description"] = description ?? "";
                sbc["password"] = password;
                sbc["link"] = name;
                sbc["pv_owner_group"] = group?.Number;
                sbc["pv_phone_mac"] = phoneMac;
                sbc["pv_phone_user"] = phoneOwner;
                sbc["secure"] = "0";
                sbc["pv_log_level"] = SbcConfig.DefaultLogLevel;
                sbc["pv_log_size"] = SbcConfig.DefaultLogFileSize;
                sbc["pv_sec_mode"] = SbcConfig.DefaultSecurity;
                sbc["pv_rtp_first"] = SbcConfig.DefaultAudioPort;
                sbc["Pv_rtp_num"] = SbcConfig.DefaultRtpPort;
                sbc["pv_failover_enable"] = "0";
                sbc["pv_failover_ip"] = string.Empty;
                // The in-memory entry is registered before update() and removed again when
                // update() returns false, so a failed write leaves no entry behind. The method
                // returns null on a duplicate MAC or a failed write.
                var sbcToCreate = new SBC(logger, ((IOMSnapshot)sbc).GetHashCode(), name, description, password, Id, group, phoneMac, phoneOwner);
                _trackService.SbcStateManager[sbcToCreate.Name] = sbcToCreate;
                var success = sbc.update();
                if (success)
                {
                    logger.LogInformation("Created SBC '{Name}' with ID {Id} and link {Value}", name, sbcToCreate.ID, sbcToCreate.Name);
                    return sbcToCreate;
                }
                else
                {
                    _trackService.SbcStateManager.RemoveSBC(sbcToCreate.Name);
                    logger.LogError("Failed to create SBC '{Name}'", name);
                }
            }

            return null;
        }

        public SBC CreateXAPI(Statistics stat, string name, string displayName, string password, string groupNumber)
        {

            // Duplicates are detected by the supplied name in the in-memory table only.
            if (_trackService.SbcStateManager.Get(name) is not null)
            {
                logger.LogError("Cannot create duplicate SBC '{Name}'", name);
                return null;
            }

            stat["description"] = "";
            stat["password"] = password;
            stat["link"] = displayName;
            stat["pv_owner_group"] = groupNumber ?? "";
            stat["secure"] = "0";
            stat["pv_log_level"] = SbcConfig.DefaultLogLevel;
            stat["pv_log_size"] = SbcConfig.DefaultLogFileSize;
            stat["pv_sec_mode"] = SbcConfig.DefaultSecurity;
            stat["pv_rtp_first"] = SbcConfig.DefaultAudioPort;
            stat["Pv_rtp_num"] = SbcConfig.DefaultRtpPort;
            stat["pv_failover_enable"] = "0";
            stat["pv_failover_ip"] = string.Empty;
            // Only fields are set on the caller's statistics object, and the entry joins the
            // in-memory table right away.
            var sbcToCreate = new SBC(logger, ((IOMSnapshot)stat).GetHashCode(), displayName, "", password, name, SBC.GetGroupByNumber(groupNumber), null, null);
            _trackService.SbcStateManager[sbcToCreate.Name] = sbcToCreate;

            return sbcToCreate;
        }

        public void Delete(string id)
        {
            // The in-memory entry is removed first; a missing one only logs a warning. The stored
            // object is then deleted only when CreateStatistics returns one with a nonzero ID.
            _trackService.SbcStateManager.RemoveSBC(id);
            using (var sbc = PhoneSystem.Root.CreateStatistics("S_SBC", id))
            {
                if (((IOMSnapshot)sbc).ID != 0)
                {
                    logger.LogInformation("Deleted SBC '{Value}'", sbc["link"]);
                    ((IOMRemovable)sbc).Delete();
                }
            }
        }
        public Dictionary<string, Setting> Edit(SBC sbc, ISbcUpdateModel upd)
        {

            // Blank names or passwords throw ArgumentException before anything is compared.
            if (string.IsNullOrWhiteSpace(upd.Name))
                throw new System.ArgumentException("Name should not be null or empty");
            if (string.IsNullOrWhiteSpace(upd.Password))
                throw new System.ArgumentException("Password should not be null or empty");
            // Comparisons use the tracked entry found by the passed entry's Name; an untracked
            // entry returns null.
            var target = _trackService.SbcStateManager.Get(sbc.Name);

            if (target == null)
            {
                return null;
            }

            // Maps each changed field to its old and new value. For example, changing only the
            // description and log level gives two entries, "Description" and "LogLevel".
            Dictionary<string, Setting> Settings = new();
            if (target.Group?.Number != upd.Group)
            {
                Settings.Add("Group", new Setting(target.Group?.Number, upd.Group));
            }

            if (target.DisplayName != upd.Name)
            {
                Settings.Add("DisplayName", new Setting(target.DisplayName, upd.Name));
            }

            if (target.Description != upd.Description)
            {
                Settings.Add("Description", new Setting(target.Description, upd.Description));
            }

            if (target.Password != upd.Password)
            {
                // Password values are masked on both sides so they never appear in the result.
                Settings.Add("Password", new Setting("***", "***"));
            }

            if (target.AudioPort != upd.AudioPort)
            {
                Settings.Add("AudioPort", new Setting(target.AudioPort, upd.AudioPort));
            }

            if (target.LogFileSize != upd.LogFileSize)
            {
                Settings.Add("LogFileSize", new Setting(target.LogFileSize, upd.LogFileSize));
            }

            if (target.Security != upd.Security)
            {
                Settings.Add("Security", new Setting(target.Security, upd.Security));
            }

            if (target.LogLevel != upd.Log)
            {
                Settings.Add("LogLevel", new Setting(target.LogLevel, upd.Log));
            }

            if (target.PassiveServerIsEnabled != upd.PassiveServerIsEnabled)
            {
                Settings.Add("PassiveServerIsEnabled", new Setting(target.PassiveServerIsEnabled, upd.PassiveServerIsEnabled));
            }

            if (target.PassiveServer != upd.PassiveServer)
            {
                Settings.Add("PassiveServer", new Setting(target.PassiveServer, upd.PassiveServer));
            }

            // With no differences nothing is written, and null is returned as for an untracked
            // entry.
            if (Settings.Count == 0)
            {
                return null;
            }

            // The passed entry applies the update to a statistics object opened by its Name, and
            // the change map is returned.
            using (var sbcConf = PhoneSystem.Root.CreateStatistics("S_SBC", sbc.Name))
            {
                sbc.Edit(sbcConf, upd);
            }

            return Settings;
        }


        public void PushConfig(SBC sbcToPush)
        {
            PhoneSystem.Root.PushSBC(sbcToPush.ID, sbcToPush.GenerateConfig(true), false);
        }
    }
}
