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
-- the first chat upgrade stage links message participants (by number, PBX and name) to conversation members
CREATE TABLE IF NOT EXISTS chat_participant ();
ALTER TABLE chat_participant ADD COLUMN IF NOT EXISTS participant_no varchar;
ALTER TABLE chat_participant ADD COLUMN IF NOT EXISTS participant_pbx varchar;
ALTER TABLE chat_participant ADD COLUMN IF NOT EXISTS participant_name varchar;
