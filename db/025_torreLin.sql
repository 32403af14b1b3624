-- 025 torreLin (maintenance service): web-meeting sessions, purged by LogBackups after
-- MEETINGSESSION_DELETE_AFTER days and their finished reports mailed by WmReportsSender (sent_at marks
-- a mailed report); the group of an event-log row, read by ErrorEventNotifier.
CREATE SEQUENCE IF NOT EXISTS seqmeetingsession;
CREATE TABLE IF NOT EXISTS meetingsession ();
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('seqmeetingsession');
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS time_stamp timestamptz NOT NULL DEFAULT now();
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS organizer_extension varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS report varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS sent_at timestamptz;
CREATE TABLE IF NOT EXISTS eventlog ();
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS group_dn varchar;
-- tables the weekly maintenance (DbMaintenanceTask) vacuums and reindexes that no part's SQL declares
CREATE TABLE IF NOT EXISTS s_qcallback ();
CREATE TABLE IF NOT EXISTS phonebook ();
CREATE TABLE IF NOT EXISTS blacklist ();
