-- 062 (administration API): the event log with its department, the departments' names, the count
-- of outbound calls, the ranged purge of the call history and a company's chat erase. Safe to run again.
CREATE TABLE IF NOT EXISTS eventlog ();
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS ideventlog serial;
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS entrytype integer;
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS source varchar;
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS eventid integer;
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS timegenerated timestamptz;
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS params varchar[];
ALTER TABLE eventlog ADD COLUMN IF NOT EXISTS group_dn varchar;
CREATE TABLE IF NOT EXISTS eventmessage ();
ALTER TABLE eventmessage ADD COLUMN IF NOT EXISTS eventid integer;
ALTER TABLE eventmessage ADD COLUMN IF NOT EXISTS message varchar;
CREATE TABLE IF NOT EXISTS dn ();
ALTER TABLE dn ADD COLUMN IF NOT EXISTS iddn integer;
ALTER TABLE dn ADD COLUMN IF NOT EXISTS value varchar;
CREATE TABLE IF NOT EXISTS grp ();
ALTER TABLE grp ADD COLUMN IF NOT EXISTS idgrp integer;
ALTER TABLE grp ADD COLUMN IF NOT EXISTS fkiddn integer;
ALTER TABLE grp ADD COLUMN IF NOT EXISTS name varchar;
CREATE TABLE IF NOT EXISTS cl_calls ();
ALTER TABLE cl_calls ADD COLUMN IF NOT EXISTS id integer;
ALTER TABLE cl_calls ADD COLUMN IF NOT EXISTS start_time timestamptz;
CREATE TABLE IF NOT EXISTS cl_participants ();
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS id integer;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS call_id integer;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS info_id integer;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS is_inbound boolean;
CREATE TABLE IF NOT EXISTS cl_segments ();
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS id integer;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS call_id integer;
CREATE TABLE IF NOT EXISTS cl_party_info ();
ALTER TABLE cl_party_info ADD COLUMN IF NOT EXISTS id integer;

-- Calls started in [start_dt, end_dt) with a participant the call went out to.
CREATE OR REPLACE FUNCTION fn_get_outbound_calls_count(start_dt timestamptz, end_dt timestamptz)
RETURNS bigint LANGUAGE sql STABLE AS $$
    SELECT count(DISTINCT c.id)
    FROM cl_calls c JOIN cl_participants p ON p.call_id = c.id
    WHERE c.start_time >= start_dt AND c.start_time < end_dt AND p.is_inbound = false
$$;

-- Deletes the calls started in [period_from, period_to) (a NULL bound: open) with their segments,
-- participants and the participants' party records; true when done.
CREATE OR REPLACE FUNCTION delete_call_history(period_from timestamptz, period_to timestamptz)
RETURNS boolean LANGUAGE plpgsql AS $$
BEGIN
    WITH calls AS (
        SELECT id FROM cl_calls
        WHERE (period_from IS NULL OR start_time >= period_from) AND (period_to IS NULL OR start_time < period_to)
    ), segments AS (
        DELETE FROM cl_segments s USING calls WHERE s.call_id = calls.id
    ), participants AS (
        DELETE FROM cl_participants p USING calls WHERE p.call_id = calls.id RETURNING p.info_id
    ), parties AS (
        DELETE FROM cl_party_info i USING participants WHERE i.id = participants.info_id
    )
    DELETE FROM cl_calls c USING calls WHERE c.id = calls.id;
    RETURN true;
END
$$;

-- Deletes the chat history of a company (multi-company mode) by its group number: the conversations
-- in which one of the group's members (dn/dngrp/grp) takes part, with their messages, each member's
-- copy of a message, the members and the result.
CREATE OR REPLACE FUNCTION sp_delete_mcm_group_chat_history(num varchar)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    cnv integer[];
BEGIN
    SELECT array_agg(DISTINCT cm.fkid_conversation) INTO cnv FROM chat_conversation_member cm
    WHERE COALESCE(cm.participant_pbx, '') = '' AND cm.participant_no IN (
        SELECT m.value FROM grp g JOIN dn gd ON gd.iddn = g.fkiddn
        JOIN dngrp mg ON mg.fkidgrp = g.idgrp JOIN dn m ON m.iddn = mg.fkiddn
        WHERE gd.value = num);
    DELETE FROM chat_participant p USING chat_message msg
    WHERE p.fkid_message = msg.id_message AND msg.fkid_chat_conversation = ANY (cnv);
    DELETE FROM chat_message WHERE fkid_chat_conversation = ANY (cnv);
    DELETE FROM chat_conversation_member WHERE fkid_conversation = ANY (cnv);
    DELETE FROM chat_results WHERE fkid_conversation = ANY (cnv);
    DELETE FROM chat_conversation WHERE id = ANY (cnv);
END
$$;
