-- 062 XAPI: the views and functions the history exports, recordings list and chart reports read
-- that 059's file does not declare. Built on 059's tables and helpers (rpt_call_parties, rpt_name,
-- rpt_in_scope) and 003's recordings. Lists the controllers pass whole are numbers separated by
-- spaces or commas (blank: all). DN kinds in cl_party_info.dn_type: 0 extension, 1 external line,
-- 2 ring group, 3 queue.

-- Groups: a group's own number (dn) and its members (dngrp), as 003 and the event log read them.
CREATE TABLE IF NOT EXISTS grp (idgrp integer PRIMARY KEY);
ALTER TABLE grp ADD COLUMN IF NOT EXISTS fkiddn integer;
ALTER TABLE grp ADD COLUMN IF NOT EXISTS name varchar;

-- Is the value one of the words of the list (blank: any)? No backslash in these files: 029 builds its instance script from them as MSBuild items, which turn \ into /.
CREATE OR REPLACE FUNCTION rpt_in_words(value varchar, list text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
    SELECT COALESCE(btrim(list), '') = '' OR value = ANY (regexp_split_to_array(btrim(list), '[[:space:],]+'))
$$;

-- Is the number a member of one of the groups (group numbers; blank: any)?
CREATE OR REPLACE FUNCTION rpt_in_groups(number varchar, groups text) RETURNS boolean LANGUAGE sql STABLE AS $$
    SELECT COALESCE(btrim(groups), '') = '' OR EXISTS (
        SELECT 1 FROM dn m JOIN dngrp mg ON mg.fkiddn = m.iddn JOIN grp g ON g.idgrp = mg.fkidgrp JOIN dn gd ON gd.iddn = g.fkiddn
        WHERE m.value = number AND rpt_in_words(gd.value, groups))
$$;

-- The points of a chart: by 'hour' the hours of chart_date's day, by 'month' the months of its year,
-- else ('day') the days of its month, in the client's time (tz_offset from UTC), with each
-- point's span in UTC.
CREATE OR REPLACE FUNCTION rpt_chart_points(chart_date timestamptz, chart_by text, tz_offset interval)
RETURNS TABLE (x_value timestamp, from_utc timestamptz, to_utc timestamptz) LANGUAGE sql STABLE AS $$
    WITH u AS (SELECT CASE lower(COALESCE(chart_by, '')) WHEN 'hour' THEN 'day' WHEN 'month' THEN 'year' ELSE 'month' END AS period,
                      CASE lower(COALESCE(chart_by, '')) WHEN 'hour' THEN interval '1 hour' WHEN 'month' THEN interval '1 month' ELSE interval '1 day' END AS step),
    s AS (SELECT date_trunc(u.period, (chart_date AT TIME ZONE 'UTC') + COALESCE(tz_offset, interval '0')) AS first, u.period, u.step FROM u)
    SELECT x, (x - COALESCE(tz_offset, interval '0')) AT TIME ZONE 'UTC', (x + s.step - COALESCE(tz_offset, interval '0')) AT TIME ZONE 'UTC'
    FROM s, generate_series(s.first, s.first + ('1 ' || s.period)::interval - s.step, s.step) AS x
$$;

-- Queue calls per chart point: answered and unanswered (unanswered: those that waited at least
-- wait_interval), or with avg_wait their average waits in seconds.
CREATE OR REPLACE FUNCTION call_cent_chart_queue_proc(queue_dn_str text, chart_date timestamptz, chart_by text, avg_wait boolean, tz_offset interval, wait_interval interval)
RETURNS TABLE (x_value timestamp, y_value1 integer, y_value2 integer) LANGUAGE sql STABLE AS $$
    SELECT p.x_value,
           CASE WHEN COALESCE(avg_wait, false) THEN COALESCE(extract(epoch FROM avg(q.ts_waiting) FILTER (WHERE q.to_dn IS NOT NULL)), 0)::integer
                ELSE (count(q.*) FILTER (WHERE q.to_dn IS NOT NULL))::integer END,
           CASE WHEN COALESCE(avg_wait, false) THEN COALESCE(extract(epoch FROM avg(q.ts_waiting) FILTER (WHERE q.to_dn IS NULL)), 0)::integer
                ELSE (count(q.*) FILTER (WHERE q.to_dn IS NULL))::integer END
    FROM rpt_chart_points(chart_date, chart_by, tz_offset) p
    LEFT JOIN callcent_queuecalls q ON q.time_start >= p.from_utc AND q.time_start < p.to_utc AND rpt_in_words(q.q_num, queue_dn_str)
        AND (q.to_dn IS NOT NULL OR q.ts_waiting >= COALESCE(wait_interval, interval '0'))
    GROUP BY p.x_value
$$;

-- Calls for the call charts: incoming (the first party is an external line) or not, answered or
-- not; internal calls (no external line) only with include_internal, calls through a queue only
-- with include_queue and, with queues given, only those through them (unanswered ones that lasted
-- less than wait_interval left out); with groups given, only calls of their extensions.
CREATE OR REPLACE FUNCTION rpt_chart_calls(include_internal boolean, include_queue boolean, queue_dn_str text, group_str text, wait_interval interval)
RETURNS TABLE (call_id integer, start_time timestamptz, incoming boolean, answered boolean) LANGUAGE sql STABLE AS $$
    SELECT c.id, c.start_time,
           COALESCE((SELECT f.dn_type = 1 FROM rpt_call_parties f WHERE f.call_id = c.id ORDER BY f.start_time, f.part_id LIMIT 1), false),
           COALESCE(c.is_answered, false)
    FROM cl_calls c
    WHERE (include_internal OR EXISTS (SELECT 1 FROM rpt_call_parties x WHERE x.call_id = c.id AND x.dn_type = 1))
      AND (CASE WHEN EXISTS (SELECT 1 FROM rpt_call_parties q WHERE q.call_id = c.id AND q.dn_type = 3)
                THEN include_queue AND EXISTS (SELECT 1 FROM rpt_call_parties q WHERE q.call_id = c.id AND q.dn_type = 3 AND rpt_in_words(q.dn, queue_dn_str))
                     AND (COALESCE(c.is_answered, false) OR c.end_time - c.start_time >= COALESCE(wait_interval, interval '0'))
                ELSE COALESCE(btrim(queue_dn_str), '') = '' END)
      AND (COALESCE(btrim(group_str), '') = '' OR EXISTS (SELECT 1 FROM rpt_call_parties e WHERE e.call_id = c.id AND e.dn_type = 0 AND rpt_in_groups(e.dn, group_str)))
$$;

-- Calls per chart point: incoming and outgoing.
CREATE OR REPLACE FUNCTION cl_outgoing_incoming(chart_date timestamptz, chart_by text, include_internal boolean, include_queue boolean, queue_dn_str text,
    group_str text, tz_offset interval, wait_interval interval)
RETURNS TABLE (x_value timestamp, y_value1 integer, y_value2 integer) LANGUAGE sql STABLE AS $$
    SELECT p.x_value, (count(c.*) FILTER (WHERE c.incoming))::integer, (count(c.*) FILTER (WHERE NOT c.incoming))::integer
    FROM rpt_chart_points(chart_date, chart_by, tz_offset) p
    LEFT JOIN rpt_chart_calls(include_internal, include_queue, queue_dn_str, group_str, wait_interval) c ON c.start_time >= p.from_utc AND c.start_time < p.to_utc
    GROUP BY p.x_value
$$;

-- Calls per chart point: answered and unanswered.
CREATE OR REPLACE FUNCTION cl_user_activity(chart_date timestamptz, chart_by text, include_internal boolean, include_queue boolean, queue_dn_str text,
    group_str text, tz_offset interval, wait_interval interval)
RETURNS TABLE (x_value timestamp, y_value1 integer, y_value2 integer) LANGUAGE sql STABLE AS $$
    SELECT p.x_value, (count(c.*) FILTER (WHERE c.answered))::integer, (count(c.*) FILTER (WHERE NOT c.answered))::integer
    FROM rpt_chart_points(chart_date, chart_by, tz_offset) p
    LEFT JOIN rpt_chart_calls(include_internal, include_queue, queue_dn_str, group_str, wait_interval) c ON c.start_time >= p.from_utc AND c.start_time < p.to_utc
    GROUP BY p.x_value
$$;

-- Extension statistics of the extensions asked for (059's function, with a list of extensions).
CREATE OR REPLACE FUNCTION cl_get_extension_statistics(period_from timestamptz, period_to timestamptz, extension_filter text, call_area integer,
    include_queue_calls boolean, wait_interval interval, members text, observers text)
RETURNS TABLE (dn_ varchar, display_name_ varchar, inbound_answered_count_ bigint, inbound_answered_talking_dur_ interval, inbound_unanswered_count_ bigint,
    outbound_answered_count_ bigint, outbound_answered_talking_dur_ interval, outbound_unanswered_count_ bigint, sentiment_score integer)
LANGUAGE sql STABLE AS $$
    SELECT * FROM cl_get_extension_statistics(period_from, period_to, call_area, include_queue_calls, wait_interval, members, observers) s
    WHERE rpt_in_words(s.dn_, extension_filter)
$$;

-- Call history: one row a segment of a call, source to destination.
CREATE OR REPLACE VIEW call_history_view AS
    SELECT s.id AS segment_id, s.start_time AS segment_start_time, s.end_time AS segment_end_time, COALESCE(s.action_id, 0) AS segment_action_id,
           COALESCE(s.type, 0) AS segment_type,
           src.info_id AS src_id, (COALESCE(src.display_name, '') || ' (' || COALESCE(src.dn, src.caller_number, '') || ')')::varchar AS src_extended_display_name,
           src.display_name AS src_display_name, src.dn_type <> 1 AS src_internal, src.dn_type = 1 AS src_external, src.dn_type AS src_dn_type, src.dn AS src_dn,
           src.caller_number AS src_caller_number, src.part_id AS src_participant_id, (SELECT r.id_recording FROM recordings r WHERE r.cl_participants_id = src.part_id LIMIT 1) AS src_rec_id,
           dst.info_id AS dst_id, (COALESCE(dst.display_name, '') || ' (' || COALESCE(dst.dn, dst.caller_number, '') || ')')::varchar AS dst_extended_display_name,
           dst.display_name AS dst_display_name, dst.dn_type <> 1 AS dst_internal, dst.dn_type = 1 AS dst_external, dst.dn_type AS dst_dn_type, dst.dn AS dst_dn,
           dst.caller_number AS dst_caller_number, dst.part_id AS dst_participant_id, (SELECT r.id_recording FROM recordings r WHERE r.cl_participants_id = dst.part_id LIMIT 1) AS dst_rec_id,
           COALESCE(c.end_time - c.start_time, interval '0') AS call_time, c.is_answered AS call_answered
    FROM cl_segments s
    JOIN cl_calls c ON c.id = s.call_id
    JOIN (SELECT p.id AS part_id, p.info_id, i.dn, i.dn_type, i.caller_number, i.display_name FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id) src ON src.part_id = s.src_part_id
    JOIN (SELECT p.id AS part_id, p.info_id, i.dn, i.dn_type, i.caller_number, i.display_name FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id) dst ON dst.part_id = s.dst_part_id;

-- Chat messages: one row a message with its sender, the other members and the groups taking part.
CREATE OR REPLACE VIEW chat_messages_history_view AS
    SELECT m.id_message AS message_id, c.id AS conversation_id, c.is_external, c.queue_no AS queue_number,
           snd.participant_ip AS sender_participant_ip, COALESCE(snd.participant_name, rpt_name(m.party)) AS sender_participant_name, m.party AS sender_participant_no,
           snd.participant_phone AS sender_participant_phone, snd.participant_email AS sender_participant_email, snd.group_no AS sender_participant_pbx,
           m.message, m.time_sent,
           (SELECT string_agg(COALESCE(r.participant_name, r.participant_no), ', ' ORDER BY r.id) FROM chat_conversation_member r
             WHERE r.fkid_conversation = c.id AND r.participant_no IS DISTINCT FROM m.party)::varchar AS recipients,
           ARRAY(SELECT DISTINCT g.group_no FROM chat_conversation_member g WHERE g.fkid_conversation = c.id AND g.group_no IS NOT NULL)::varchar[] AS participants_grp_array
    FROM chat_message m
    JOIN chat_conversation c ON c.id = m.fkid_chat_conversation
    LEFT JOIN LATERAL (SELECT * FROM chat_conversation_member x WHERE x.fkid_conversation = c.id AND x.participant_no = m.party LIMIT 1) snd ON true;

-- Recordings: one row a recording with the party it is from and the one it is to.
CREATE OR REPLACE VIEW recordings_view AS
    SELECT r.id_recording, r.cl_participants_id, r.recording_url, r.start_time, r.end_time, r.transcription, r.archived, r.archived_url, r.call_type,
           f.id_participant AS from_id_participant, f.dn_type AS from_dn_type, f.dn AS from_dn, f.caller_number AS from_caller_number,
           f.display_name AS from_display_name, f.did_number AS from_did_number, f.crm_contact AS from_crm_contact,
           t.id_participant AS to_id_participant, t.dn_type AS to_dn_type, t.dn AS to_dn, t.caller_number AS to_caller_number,
           t.display_name AS to_display_name, t.did_number AS to_did_number, t.crm_contact AS to_crm_contact,
           r.summary, r.sentiment_score
    FROM recordings r
    LEFT JOIN LATERAL (SELECT * FROM recording_participant p WHERE p.fkid_recordings = r.id_recording AND p.is_from ORDER BY p.id_participant LIMIT 1) f ON true
    LEFT JOIN LATERAL (SELECT * FROM recording_participant p WHERE p.fkid_recordings = r.id_recording AND NOT p.is_from ORDER BY p.id_participant LIMIT 1) t ON true;
