/*
 * Restores a fixed set of tables by telling the shared base restore task three things: which
 * database each table lives in, which tables must be restored before a given one, and which id
 * column and sequence belong to it. The base class reads the last two through the DependentTables
 * and Sequences overrides and asks GetDbFor for each table name. The name arrays only route tables
 * to a database and need not follow the order of the maps. A name that is in none of the arrays
 * gets no database.
 */
using _BRIVOLIA.Tasks;
using ExtensionUtils;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
    internal class RestoreDbTask : BaseRestoreDbTask
    {
        private readonly _brivoliaRestore _owner;
        /// <summary>
        /// Tables that GetDbFor sends to DbCallHistory. Matching is exact and case-sensitive, so
        /// each entry must be spelled exactly as its key in the maps below.
        /// </summary>
        private readonly string[] callHistoryNames = new[]
        {
            "callcent_ag_dropped_calls",
            "callcent_ag_queuestatus",
            "callcent_queuecalls",
            "cl_calls",
            "cl_party_info",
            "cl_participants",
            "cl_segments",
            "cl_quality"
        };
        /// <summary>
        /// Tables that GetDbFor sends to DbMyPhone.
        /// </summary>
        private readonly string[] myPhoneNames = new[]
        {
            "chat_conversation",
            "chat_results",
            "chat_conversation_member",
            "chat_message",
            "chat_participant",
            "myphone_callhistory_v14",
        };
        /// <summary>
        /// These tables, together with the recordings and private arrays, are sent to DbConfig.
        /// </summary>
        private readonly string[] statisticsNames = new[]
        {
            "s_reportrequest",
            "s_reporterconfig",
            "s_scheduledconf",
            "s_sbc",
            "s_push",
            "s_wakeupcalls",
            "meetingsession",
            "s_cors_settings",
            "s_wmpolling",
            "s_voicemail",
            "s_websitelink",
            "s_geolocation",
            "s_trunklocation"
         };

        private readonly string[] recordingsNames = new[]
        {
            "recordings",
            "recording_participant"
         };
        /// <summary>
        /// The names keep their schema prefix, so the same dotted string is the key in both maps
        /// and the value GetDbFor matches.
        /// </summary>
        private readonly string[] privateNames = new[]
        {
            "private.jwt_signing_keys",
            "private.refresh_tokens"
        };

        /// <summary>
        /// Keeps its own typed reference to the owner because GetDbFor needs the owner's three
        /// database handles.
        /// </summary>
        public RestoreDbTask(_brivoliaRestore owner, params BaseTask[] depended) : base(owner, depended)
        {
            _owner = owner;
            Name = "Restoring DB tables";
            Description = "Restoring DB tables";
        }

        /// <summary>
        /// Lists, for each table, the tables whose rows it needs first. The chains are transitive:
        /// cl_segments needs cl_calls and cl_participants, and cl_participants in turn needs
        /// cl_calls and cl_party_info, so all three come before cl_segments. Every table in the
        /// arrays has a key here. Each dependency is itself a key and is routed to the same
        /// database as the table that needs it.
        /// </summary>
        private readonly Dictionary<string, string[]> _dependencies = new Dictionary<string, string[]>
        {
            { "callcent_ag_dropped_calls", Array.Empty<string>() },
            { "callcent_ag_queuestatus", Array.Empty<string>() },
            { "callcent_queuecalls", Array.Empty<string>() },
            { "cl_calls", Array.Empty<string>() },
            { "cl_party_info", Array.Empty<string>() },
            { "chat_conversation", Array.Empty<string>() },
            { "chat_message", Array.Empty<string>() },
            { "myphone_callhistory_v14", Array.Empty<string>() },
            { "s_reportrequest", Array.Empty<string>() },
            { "s_reporterconfig", Array.Empty<string>() },
            { "s_scheduledconf", Array.Empty<string>() },
            { "s_sbc", Array.Empty<string>() },
            { "s_push", Array.Empty<string>() },
            { "s_wakeupcalls", Array.Empty<string>() },
            { "meetingsession", Array.Empty<string>() },
            { "s_cors_settings", Array.Empty<string>() },
            { "s_wmpolling", Array.Empty<string>() },

            { "s_voicemail", Array.Empty<string>() },
            { "s_websitelink", Array.Empty<string>() },
            { "s_geolocation", Array.Empty<string>() },
            { "s_trunklocation", Array.Empty<string>() },

            { "recordings", Array.Empty<string>() },
            { "private.jwt_signing_keys", Array.Empty<string>() },
            { "private.refresh_tokens", Array.Empty<string>() },

            { "chat_conversation_member", new[] { "chat_conversation" } },
            { "chat_results",            new[] { "chat_conversation" } },
            { "recording_participant",  new[] { "recordings" } },
            { "chat_participant",        new[] { "chat_message" } },
            { "cl_participants",        new[] { "cl_calls", "cl_party_info" } },
            { "cl_segments",            new[] { "cl_calls", "cl_participants" } },
            { "cl_quality",            new[] { "cl_calls" } },
        };

        protected override Dictionary<string, string[]> DependentTables => _dependencies;

        /// <summary>
        /// Id column and sequence name per table. Tables without an entry here, namely
        /// chat_results, cl_quality and private.jwt_signing_keys, have no sequence to set. A
        /// sequence in the private schema carries the same prefix as its table, as in
        /// private.sq_refresh_tokens.
        /// </summary>
        private readonly Dictionary<string, SequenceInfo> _sequences = new Dictionary<string, SequenceInfo>
        {
            { "callcent_ag_dropped_calls", new SequenceInfo{ IdField="idcallcent_ag_dropped_calls", Sequence="scallcent_ag_dropped_calls" } },
            { "callcent_ag_queuestatus", new SequenceInfo{ IdField="idcallcent_ag_queuestatus", Sequence="scallcent_ag_queuestatus" } },
            { "callcent_queuecalls", new SequenceInfo{ IdField="idcallcent_queuecalls", Sequence="scallcent_queuecalls" } },

            { "chat_conversation", new SequenceInfo{ IdField="id", Sequence="schat_conversation" } },
            { "chat_conversation_member", new SequenceInfo{ IdField="id", Sequence="schat_conversation_member" } },
            { "chat_participant", new SequenceInfo{ IdField="id_participant", Sequence="schat_participant" } },
            { "chat_message", new SequenceInfo{ IdField="id_message", Sequence="schat_message" } },

            { "cl_calls", new SequenceInfo{ IdField="id", Sequence="sqcl_calls" } },
            { "cl_participants", new SequenceInfo{ IdField="id", Sequence="sqcl_participants" } },
            { "cl_party_info", new SequenceInfo{ IdField="id", Sequence="sqcl_party_info" } },
            { "cl_segments", new SequenceInfo{ IdField="id", Sequence="sqcl_segments" } },

            { "myphone_callhistory_v14", new SequenceInfo{ IdField="idmpch14", Sequence="sq_mpch_14" } },

            { "s_reportrequest", new SequenceInfo{ IdField="id", Sequence="sq_s_reportrequest" } },
            { "s_reporterconfig", new SequenceInfo{ IdField="id", Sequence="seqs_reporterconfig" } },
            { "s_scheduledconf", new SequenceInfo{ IdField="id", Sequence="seqs_scheduledconf" } },
            { "s_sbc", new SequenceInfo{ IdField="id", Sequence="seqs_sbc" } },
            { "s_push", new SequenceInfo{ IdField="id", Sequence="seqs_push" } },
            { "s_wakeupcalls", new SequenceInfo{ IdField="id", Sequence="sq_s_wakeupcalls" } },
            { "s_wmpolling", new SequenceInfo{ IdField="id", Sequence="seqs_wmpolling" } },
            { "meetingsession", new SequenceInfo{ IdField="id", Sequence="seqmeetingsession" } },
            { "s_cors_settings", new SequenceInfo{ IdField="id", Sequence="seqs_cors_settings" } },

            { "recordings", new SequenceInfo{ IdField="id_recording", Sequence="sqrecordings" } },
            { "recording_participant", new SequenceInfo{ IdField="id_participant", Sequence="sqrecording_participant" } },

            { "s_voicemail", new SequenceInfo{ IdField="id", Sequence="seqs_voicemail" } },
            { "s_websitelink", new SequenceInfo{ IdField="id", Sequence="seqs_websitelink" } },
            { "s_geolocation", new SequenceInfo{ IdField="id", Sequence="seqs_geolocation" } },
            { "s_trunklocation", new SequenceInfo{ IdField="id", Sequence="seqs_trunklocation" } },

            { "private.refresh_tokens", new SequenceInfo{ IdField="id", Sequence="private.sq_refresh_tokens" } },

        };
        protected override Dictionary<string, SequenceInfo> Sequences => _sequences;

        /// <summary>
        /// Picks the database by group membership and checks the configuration groups first. For
        /// example, s_sbc returns DbConfig, cl_quality returns DbCallHistory and chat_results
        /// returns DbMyPhone. The arrays do not overlap, so the order of the checks only matters if
        /// a name is added to two groups. Any other name, including a differently cased one,
        /// returns null.
        /// </summary>
        protected override global::ExtensionUtils.IDbOperationAsync GetDbFor(string name)
        {
            if (statisticsNames.Contains(name) || recordingsNames.Contains(name) || privateNames.Contains(name))
                return _owner.DbConfig;

            if (callHistoryNames.Contains(name))
                return _owner.DbCallHistory;

            if (myPhoneNames.Contains(name))
                return _owner.DbMyPhone;

            return null;
        }
    }
}
