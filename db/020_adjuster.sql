-- 020 BRIVOLIAAdjuster: what the post-update adjustments read and write besides the chat, recording
-- and call-history tables of other parts: chat template languages (default list, replaced locales),
-- the templates pointing at them, the agents' dropped calls (polling time), the call-quality reports
-- (has_quality_report of the call history) and the DN properties (EXTGUID of chat members).
CREATE SEQUENCE IF NOT EXISTS sq_chattemplate_language;
CREATE TABLE IF NOT EXISTS chattemplate_language ();
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('sq_chattemplate_language');
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS name varchar;
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS locale_id varchar;
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS icon varchar;
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS order_index integer;
CREATE SEQUENCE IF NOT EXISTS sq_chattemplate;
CREATE TABLE IF NOT EXISTS chattemplate ();
ALTER TABLE chattemplate ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('sq_chattemplate');
ALTER TABLE chattemplate ADD COLUMN IF NOT EXISTS fkid_language integer;
CREATE TABLE IF NOT EXISTS callcent_ag_dropped_calls ();
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS time_start timestamp with time zone;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS time_end timestamp with time zone;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS ts_polling interval;
CREATE TABLE IF NOT EXISTS cl_quality ();
ALTER TABLE cl_quality ADD COLUMN IF NOT EXISTS call_id integer;
CREATE TABLE IF NOT EXISTS dn ();
ALTER TABLE dn ADD COLUMN IF NOT EXISTS iddn integer;
ALTER TABLE dn ADD COLUMN IF NOT EXISTS value varchar;
CREATE TABLE IF NOT EXISTS dnprop ();
ALTER TABLE dnprop ADD COLUMN IF NOT EXISTS fkiddn integer;
ALTER TABLE dnprop ADD COLUMN IF NOT EXISTS name varchar;
ALTER TABLE dnprop ADD COLUMN IF NOT EXISTS value varchar;
-- the first chat upgrade stage links message participants (by number, PBX and name) to conversation members;
-- this file loads before 039, so it declares chat_message and chat_participant as 039 does (column order of
-- 025's positional INSERTs)
CREATE SEQUENCE IF NOT EXISTS schat_message;
CREATE TABLE IF NOT EXISTS chat_message (
    id_message             integer PRIMARY KEY DEFAULT nextval('schat_message'),
    message                varchar,
    time_sent              timestamptz,
    public_file_name       varchar,
    internal_file_name     varchar,
    party                  varchar,
    fkid_chat_conversation integer,
    message_type           integer,
    msg_gid                varchar,
    param                  varchar,
    edited_at              timestamptz,
    replyon_id             integer,
    replyon_msg_gid        varchar,
    forward_id             integer,
    group_no               varchar,
    file_info              varchar,
    file_archived          boolean NOT NULL DEFAULT false
);

CREATE SEQUENCE IF NOT EXISTS schat_participant;
CREATE TABLE IF NOT EXISTS chat_participant (
    id_participant                integer PRIMARY KEY DEFAULT nextval('schat_participant'),
    fkid_message                  integer REFERENCES chat_message (id_message) ON DELETE CASCADE,
    participant_no                varchar,
    participant_pbx               varchar,
    participant_name              varchar,
    time_received                 timestamptz,
    is_visible                    boolean NOT NULL DEFAULT true,
    is_sender                     boolean NOT NULL DEFAULT false,
    is_received                   boolean NOT NULL DEFAULT false,
    fkid_chat_conversation_member integer,
    delivery_status               integer NOT NULL DEFAULT 0,
    emoji                         varchar
);

ALTER TABLE chat_participant ADD COLUMN IF NOT EXISTS participant_no varchar;
ALTER TABLE chat_participant ADD COLUMN IF NOT EXISTS participant_pbx varchar;
ALTER TABLE chat_participant ADD COLUMN IF NOT EXISTS participant_name varchar;
