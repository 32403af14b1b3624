-- 059 BRIVOLIAReports: the report functions and views the report readers call (argument names as
-- the readers' SQL passes them, columns as the row models map them), over the call history
-- (cl_*), chat (chat_*) tables and three plain tables: queue calls, agent log-ins and the display
-- names of numbers. Party lists: members is a comma-separated list of the numbers a tenant may
-- see (empty: all), observers the numbers it must not; queue and ring group lists are
-- comma-separated numbers (empty: all). DN kinds in cl_party_info.dn_type: 0 extension,
-- 2 ring group, 3 queue.

-- Tables of the call history that other parts declare too: the columns read here.
CREATE SEQUENCE IF NOT EXISTS sqcl_calls;
CREATE TABLE IF NOT EXISTS cl_calls (id integer PRIMARY KEY DEFAULT nextval('sqcl_calls'));
ALTER TABLE cl_calls ADD COLUMN IF NOT EXISTS start_time timestamptz;
ALTER TABLE cl_calls ADD COLUMN IF NOT EXISTS end_time timestamptz;
ALTER TABLE cl_calls ADD COLUMN IF NOT EXISTS is_answered boolean;
ALTER TABLE cl_calls ADD COLUMN IF NOT EXISTS ringing_dur interval;
ALTER TABLE cl_calls ADD COLUMN IF NOT EXISTS talking_dur interval;

CREATE SEQUENCE IF NOT EXISTS sqcl_party_info;
CREATE TABLE IF NOT EXISTS cl_party_info (id integer PRIMARY KEY DEFAULT nextval('sqcl_party_info'));
ALTER TABLE cl_party_info ADD COLUMN IF NOT EXISTS dn_type integer;
ALTER TABLE cl_party_info ADD COLUMN IF NOT EXISTS dn varchar;
ALTER TABLE cl_party_info ADD COLUMN IF NOT EXISTS caller_number varchar;
ALTER TABLE cl_party_info ADD COLUMN IF NOT EXISTS display_name varchar;
ALTER TABLE cl_party_info ADD COLUMN IF NOT EXISTS dn_class integer;

CREATE SEQUENCE IF NOT EXISTS sqcl_participants;
CREATE TABLE IF NOT EXISTS cl_participants (id integer PRIMARY KEY DEFAULT nextval('sqcl_participants'));
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS call_id integer;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS info_id integer;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS is_inbound boolean;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS start_time timestamptz;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS answer_time timestamptz;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS end_time timestamptz;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS billing_cost numeric;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS billing_group varchar;
ALTER TABLE cl_participants ADD COLUMN IF NOT EXISTS recording_url varchar;

CREATE SEQUENCE IF NOT EXISTS sqcl_segments;
CREATE TABLE IF NOT EXISTS cl_segments (id integer PRIMARY KEY DEFAULT nextval('sqcl_segments'));
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS call_id integer;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS seq_order integer;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS src_part_id integer;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS dst_part_id integer;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS start_time timestamptz;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS end_time timestamptz;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS type integer;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS action_id integer;
ALTER TABLE cl_segments ADD COLUMN IF NOT EXISTS action_party_id integer;

-- Chat tables (declared by 039 too): the columns read here.
CREATE SEQUENCE IF NOT EXISTS schat_conversation;
CREATE TABLE IF NOT EXISTS chat_conversation (id integer PRIMARY KEY DEFAULT nextval('schat_conversation'));
ALTER TABLE chat_conversation ADD COLUMN IF NOT EXISTS is_external boolean NOT NULL DEFAULT false;
ALTER TABLE chat_conversation ADD COLUMN IF NOT EXISTS queue_no varchar;
ALTER TABLE chat_conversation ADD COLUMN IF NOT EXISTS public_name varchar;
ALTER TABLE chat_conversation ADD COLUMN IF NOT EXISTS taken_by_member_id integer;
ALTER TABLE chat_conversation ADD COLUMN IF NOT EXISTS source varchar;        -- channel: facebook, smsrcs, webrtc, whatsapp...
ALTER TABLE chat_conversation ADD COLUMN IF NOT EXISTS provider_name varchar;
ALTER TABLE chat_conversation ADD COLUMN IF NOT EXISTS provider_type integer;  -- XChatType

CREATE SEQUENCE IF NOT EXISTS schat_conversation_member;
CREATE TABLE IF NOT EXISTS chat_conversation_member (id integer PRIMARY KEY DEFAULT nextval('schat_conversation_member'));
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS fkid_conversation integer;
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS participant_no varchar;
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS participant_name varchar;
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS participant_email varchar;
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS participant_phone varchar;
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS participant_ip varchar;
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS group_no varchar;
ALTER TABLE chat_conversation_member ADD COLUMN IF NOT EXISTS type integer;  -- 0 internal user, 1 external visitor

CREATE TABLE IF NOT EXISTS chat_results (fkid_conversation integer PRIMARY KEY);
ALTER TABLE chat_results ADD COLUMN IF NOT EXISTS is_finished boolean NOT NULL DEFAULT false;
ALTER TABLE chat_results ADD COLUMN IF NOT EXISTS is_answered boolean NOT NULL DEFAULT false;
ALTER TABLE chat_results ADD COLUMN IF NOT EXISTS closed_at timestamptz;
ALTER TABLE chat_results ADD COLUMN IF NOT EXISTS comments varchar;

CREATE SEQUENCE IF NOT EXISTS schat_message;
CREATE TABLE IF NOT EXISTS chat_message (id_message integer PRIMARY KEY DEFAULT nextval('schat_message'));
ALTER TABLE chat_message ADD COLUMN IF NOT EXISTS fkid_chat_conversation integer;
ALTER TABLE chat_message ADD COLUMN IF NOT EXISTS party varchar;
ALTER TABLE chat_message ADD COLUMN IF NOT EXISTS message varchar;
ALTER TABLE chat_message ADD COLUMN IF NOT EXISTS time_sent timestamptz;

-- Queue calls: one row a call that entered a queue (to_dn: the agent who answered it).
CREATE TABLE IF NOT EXISTS callcent_queuecalls (idcallcent_queuecalls serial PRIMARY KEY);
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS q_num varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS time_start timestamptz;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS time_end timestamptz;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_waiting interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_polling interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_servicing interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS to_dn varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS from_userpart varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS call_history_id varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS polling_attempts integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS is_callback boolean NOT NULL DEFAULT false;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS callback_no varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS callback_failed boolean NOT NULL DEFAULT false;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS sentiment_score integer;

-- Agent log-ins: one row a time an agent was logged in to a queue.
CREATE TABLE IF NOT EXISTS callcent_agent_logins (id serial PRIMARY KEY);
ALTER TABLE callcent_agent_logins ADD COLUMN IF NOT EXISTS q_num varchar;
ALTER TABLE callcent_agent_logins ADD COLUMN IF NOT EXISTS agent_dn varchar;
ALTER TABLE callcent_agent_logins ADD COLUMN IF NOT EXISTS logged_in timestamptz;
ALTER TABLE callcent_agent_logins ADD COLUMN IF NOT EXISTS logged_out timestamptz;

-- Display names of numbers (extensions, queues, ring groups) as the reports show them.
CREATE TABLE IF NOT EXISTS rpt_dn (dn varchar PRIMARY KEY);
ALTER TABLE rpt_dn ADD COLUMN IF NOT EXISTS display_name varchar;

-- Helpers
CREATE OR REPLACE FUNCTION rpt_in_list(value varchar, list text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
    SELECT COALESCE(list, '') = '' OR value = ANY (string_to_array(replace(list, ' ', ''), ','))
$$;

CREATE OR REPLACE FUNCTION rpt_in_scope(value varchar, members text, observers text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
    SELECT rpt_in_list(value, members) AND NOT (value IS NOT NULL AND value = ANY (string_to_array(replace(COALESCE(observers, ''), ' ', ''), ',')))
$$;

-- A number's name: its rpt_dn row, else the name its latest call saved in the call history.
CREATE OR REPLACE FUNCTION rpt_name(number varchar) RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT display_name FROM rpt_dn WHERE dn = number),
        (SELECT display_name FROM cl_party_info WHERE dn = number AND display_name <> '' ORDER BY id DESC LIMIT 1), '')
$$;

-- "800 - Sales"
CREATE OR REPLACE FUNCTION rpt_dn_label(number varchar) RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT number || ' - ' || rpt_name(number)
$$;

-- Queue calls of the period in the queues asked for.
CREATE OR REPLACE FUNCTION rpt_queue_calls(queues text, from_dt timestamptz, to_dt timestamptz) RETURNS SETOF callcent_queuecalls LANGUAGE sql STABLE AS $$
    SELECT * FROM callcent_queuecalls q WHERE q.time_start >= from_dt AND q.time_start < to_dt AND rpt_in_list(q.q_num, queues)
$$;

-- Call history parties of the period: one row a participant with its number, kind and call.
CREATE OR REPLACE VIEW rpt_call_parties AS
    SELECT p.id AS part_id, p.call_id, i.dn, i.dn_type, i.caller_number, i.display_name, i.dn_class, p.is_inbound,
           p.start_time, p.answer_time, p.end_time, p.billing_cost, p.billing_group, p.recording_url, c.is_answered AS call_answered
    FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id JOIN cl_calls c ON c.id = p.call_id;

-- Call log: one row a segment of a call (source to destination).
CREATE OR REPLACE VIEW call_log_data AS
    SELECT s.call_id, s.seq_order - 1 AS indent, s.start_time,
           src.dn_type AS source_type, src.dn AS source_dn, src.caller_number AS source_caller_id, src.display_name AS source_display_name,
           dst.dn_type AS destination_type, dst.dn AS destination_dn, dst.caller_number AS destination_caller_id, dst.display_name AS destination_display_name,
           s.action_id AS action_type, act.dn_type AS action_dn_type, act.dn AS action_dn_dn, act.caller_number AS action_dn_caller_id, act.display_name AS action_dn_display_name,
           CASE WHEN dst.answer_time IS NULL THEN s.end_time - s.start_time ELSE dst.answer_time - s.start_time END AS ringing_duration,
           CASE WHEN dst.answer_time IS NULL THEN NULL ELSE s.end_time - dst.answer_time END AS talking_duration,
           dst.billing_cost AS call_cost, dst.answer_time IS NOT NULL AS answered, dst.recording_url,
           NULL::integer AS subrow_desc_number, NULL::varchar AS reason, src.part_id AS src_rec_id, dst.part_id AS dst_rec_id, s.id AS segment_id,
           NULL::boolean AS quality_report, NULL::integer AS sentiment_score, NULL::varchar AS summary, NULL::varchar AS transcription
    FROM cl_segments s
    JOIN rpt_call_parties src ON src.part_id = s.src_part_id
    JOIN rpt_call_parties dst ON dst.part_id = s.dst_part_id
    LEFT JOIN rpt_call_parties act ON act.part_id = s.action_party_id;

-- Chat log: one row a message with its conversation.
CREATE OR REPLACE VIEW chat_history_view AS
    SELECT c.id AS conversation_id, c.is_external, c.queue_no AS queue_number, m.party AS from_no,
           COALESCE(mem.participant_name, rpt_name(m.party)) AS from_name, c.provider_name, c.provider_type,
           ext.participant_ip, ext.participant_phone, ext.participant_email, m.time_sent, m.message, c.public_name AS chat_name,
           ARRAY(SELECT DISTINCT g.group_no FROM chat_conversation_member g WHERE g.fkid_conversation = c.id AND g.group_no IS NOT NULL)::varchar[] AS participants_grp_array,
           c.source
    FROM chat_message m
    JOIN chat_conversation c ON c.id = m.fkid_chat_conversation
    LEFT JOIN LATERAL (SELECT * FROM chat_conversation_member x WHERE x.fkid_conversation = c.id AND x.participant_no = m.party LIMIT 1) mem ON true
    LEFT JOIN LATERAL (SELECT * FROM chat_conversation_member x WHERE x.fkid_conversation = c.id AND x.type = 1 LIMIT 1) ext ON true;

-- Ring groups: calls received and answered per ring group.
CREATE OR REPLACE FUNCTION cl_get_ring_group_statistics_extended(period_from timestamptz, period_to timestamptz, ringroup_dns text, members text, observers text)
RETURNS TABLE (ring_group_dn varchar, ring_group_display_name varchar, ring_group_received_count bigint, ring_group_answered_count bigint, ring_group_sentiment_score integer)
LANGUAGE sql STABLE AS $$
    SELECT r.dn, rpt_name(r.dn), count(DISTINCT r.call_id), count(DISTINCT r.call_id) FILTER (WHERE r.answer_time IS NOT NULL), NULL::integer
    FROM rpt_call_parties r
    WHERE r.dn_type = 2 AND r.start_time >= period_from AND r.start_time < period_to AND rpt_in_list(r.dn, ringroup_dns)
    GROUP BY r.dn
    ORDER BY 2, 1
$$;

-- Calls each extension answered for a ring group (segments from the ring group to the extension).
CREATE OR REPLACE FUNCTION cl_get_extensions_statistics_by_ring_groups(period_from timestamptz, period_to timestamptz, ringroup_dns text, members text, observers text)
RETURNS TABLE (ring_group_dn varchar, ring_group_display_name varchar, extension_dn varchar, extension_display_name varchar, extension_answered_count bigint, sentiment_score integer)
LANGUAGE sql STABLE AS $$
    SELECT r.dn, rpt_name(r.dn), e.dn, rpt_name(e.dn), count(DISTINCT s.call_id) FILTER (WHERE e.answer_time IS NOT NULL), NULL::integer
    FROM cl_segments s
    JOIN rpt_call_parties r ON r.part_id = s.src_part_id AND r.dn_type = 2
    JOIN rpt_call_parties e ON e.part_id = s.dst_part_id AND e.dn_type = 0
    WHERE s.start_time >= period_from AND s.start_time < period_to AND rpt_in_list(r.dn, ringroup_dns) AND rpt_in_scope(e.dn, members, observers)
    GROUP BY r.dn, e.dn
$$;

-- Extensions: inbound and outbound calls answered, unanswered and talking time per extension.
CREATE OR REPLACE FUNCTION cl_get_extension_statistics(period_from timestamptz, period_to timestamptz, call_area integer, include_queue_calls boolean,
    wait_interval interval, members text, observers text)
RETURNS TABLE (dn_ varchar, display_name_ varchar, inbound_answered_count_ bigint, inbound_answered_talking_dur_ interval, inbound_unanswered_count_ bigint,
    outbound_answered_count_ bigint, outbound_answered_talking_dur_ interval, outbound_unanswered_count_ bigint, sentiment_score integer)
LANGUAGE sql STABLE AS $$
    SELECT e.dn, rpt_name(e.dn),
           count(*) FILTER (WHERE e.is_inbound AND e.answer_time IS NOT NULL),
           COALESCE(sum(e.end_time - e.answer_time) FILTER (WHERE e.is_inbound AND e.answer_time IS NOT NULL), interval '0'),
           count(*) FILTER (WHERE e.is_inbound AND e.answer_time IS NULL),
           count(*) FILTER (WHERE NOT e.is_inbound AND e.answer_time IS NOT NULL),
           COALESCE(sum(e.end_time - e.answer_time) FILTER (WHERE NOT e.is_inbound AND e.answer_time IS NOT NULL), interval '0'),
           count(*) FILTER (WHERE NOT e.is_inbound AND e.answer_time IS NULL),
           NULL::integer
    FROM rpt_call_parties e
    WHERE e.dn_type = 0 AND e.start_time >= period_from AND e.start_time < period_to AND rpt_in_scope(e.dn, members, observers)
      AND (COALESCE(call_area, 0) = 0 OR e.dn_class = call_area)
      AND (include_queue_calls OR NOT EXISTS (SELECT 1 FROM rpt_call_parties q WHERE q.call_id = e.call_id AND q.dn_type = 3))
    GROUP BY e.dn
$$;

-- Outgoing calls of the extensions of a billing group (all groups for an empty filter), by call class.
CREATE OR REPLACE FUNCTION cl_get_outgoing_calls_by_group(period_from timestamptz, period_to timestamptz, group_filter text, call_class integer)
RETURNS TABLE (seg_id integer, group_name varchar, src_dn varchar, src_display_name varchar, start_time timestamptz, dst_dn varchar, dst_dn_class integer,
    is_answered boolean, talking_dur interval, ringing_dur interval, billing_cost numeric)
LANGUAGE sql STABLE AS $$
    SELECT s.id, src.billing_group, src.dn, src.display_name, s.start_time, dst.dn, dst.dn_class, dst.answer_time IS NOT NULL,
           CASE WHEN dst.answer_time IS NULL THEN interval '0' ELSE s.end_time - dst.answer_time END,
           COALESCE(dst.answer_time, s.end_time) - s.start_time, dst.billing_cost
    FROM cl_segments s
    JOIN rpt_call_parties src ON src.part_id = s.src_part_id AND src.dn_type = 0
    JOIN rpt_call_parties dst ON dst.part_id = s.dst_part_id
    WHERE s.start_time >= period_from AND s.start_time < period_to AND NOT src.is_inbound
      AND (COALESCE(group_filter, '') = '' OR src.billing_group = group_filter)
      AND (COALESCE(call_class, 0) = 0 OR dst.dn_class = call_class)
$$;

-- Queue calls nobody answered that waited at least the interval.
CREATE OR REPLACE FUNCTION cl_get_abandoned_queue_calls_statistics_extended(period_from timestamptz, period_to timestamptz, queue_dns text, wait_interval interval,
    members text, observers text)
RETURNS TABLE (queue_dn varchar, queue_display_name varchar, call_time timestamptz, wait_time interval, caller_id varchar, extension_dn varchar,
    extension_display_name varchar, call_history_id varchar, polling_attempts bigint, is_logged_in boolean)
LANGUAGE sql STABLE AS $$
    SELECT q.q_num, rpt_name(q.q_num), q.time_start, q.ts_waiting, q.from_userpart, NULL::varchar, NULL::varchar, q.call_history_id, q.polling_attempts::bigint, NULL::boolean
    FROM rpt_queue_calls(queue_dns, period_from, period_to) q
    WHERE q.to_dn IS NULL AND NOT q.is_callback AND q.ts_waiting >= COALESCE(wait_interval, interval '0')
$$;

-- Answered queue calls that waited at least the interval before an agent took them.
CREATE OR REPLACE FUNCTION callcent_qteamwaitansw(quednstr text, startdt timestamptz, enddt timestamptz, answt interval, members text, observers text)
RETURNS TABLE (calltime timestamptz, dn varchar, destination varchar, source varchar, ringtime interval, answeredtime timestamptz, sentiment_score integer)
LANGUAGE sql STABLE AS $$
    SELECT q.time_start, rpt_dn_label(q.q_num), q.to_dn || ' ' || rpt_name(q.to_dn), q.from_userpart, q.ts_waiting, q.time_start + q.ts_waiting, q.sentiment_score
    FROM rpt_queue_calls(quednstr, startdt, enddt) q
    WHERE q.to_dn IS NOT NULL AND rpt_in_scope(q.to_dn, members, observers) AND q.ts_waiting >= COALESCE(answt, interval '0')
$$;

-- Queue calls that waited longer than the service level.
CREATE OR REPLACE FUNCTION call_cent_sla_breach_proc(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, wait_interval interval, members text, observers text)
RETURNS TABLE (call_time timestamptz, queue varchar, caller_id varchar, waiting_time interval)
LANGUAGE sql STABLE AS $$
    SELECT q.time_start, rpt_dn_label(q.q_num), q.from_userpart, q.ts_waiting
    FROM rpt_queue_calls(queue_dn_str, start_dt, end_dt) q
    WHERE q.ts_waiting > wait_interval
$$;

-- Calls received and calls over the service level per queue.
CREATE OR REPLACE FUNCTION call_cent_sla_proc(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, wait_interval interval, members text, observers text)
RETURNS TABLE (dn varchar, received_count bigint, bad_sla_calls_count bigint)
LANGUAGE sql STABLE AS $$
    SELECT rpt_dn_label(q.q_num), count(*), count(*) FILTER (WHERE q.ts_waiting > wait_interval)
    FROM rpt_queue_calls(queue_dn_str, start_dt, end_dt) q
    GROUP BY q.q_num
$$;

-- Per queue and agent: calls the queue received and answered, and those the agent answered.
CREATE OR REPLACE FUNCTION call_cent_get_extensions_statistics_by_queues_extended(period_from timestamptz, period_to timestamptz, queue_dns text,
    wait_interval interval, members text, observers text)
RETURNS TABLE (queue_dn varchar, queue_display_name varchar, extension_dn varchar, extension_display_name varchar, queue_received_count bigint,
    extension_answered_count bigint, extension_dropped_count bigint, talk_time interval, queue_answered_count bigint)
LANGUAGE sql STABLE AS $$
    WITH calls AS (SELECT * FROM rpt_queue_calls(queue_dns, period_from, period_to)),
    queues AS (SELECT q_num, count(*) AS received, count(*) FILTER (WHERE to_dn IS NOT NULL) AS answered FROM calls GROUP BY q_num)
    SELECT c.q_num, rpt_name(c.q_num), c.to_dn, rpt_name(c.to_dn), qs.received, count(*), 0::bigint,
           COALESCE(sum(c.ts_servicing), interval '0'), qs.answered
    FROM calls c JOIN queues qs ON qs.q_num = c.q_num
    WHERE c.to_dn IS NOT NULL AND rpt_in_scope(c.to_dn, members, observers) AND c.ts_waiting >= COALESCE(wait_interval, interval '0')
    GROUP BY c.q_num, c.to_dn, qs.received, qs.answered
$$;

-- Per queue: calls, answered, ringing and talking times and callbacks.
CREATE OR REPLACE FUNCTION call_cent_qdetail_agent_proc(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, wait_interval interval, members text, observers text)
RETURNS TABLE (queue_dn varchar, calls_count bigint, answered_count bigint, ring_time interval, avg_ring_time interval, talk_time interval, avg_talk_time interval, callbacks_count bigint)
LANGUAGE sql STABLE AS $$
    SELECT rpt_dn_label(q.q_num), count(*), count(*) FILTER (WHERE q.to_dn IS NOT NULL),
           COALESCE(sum(q.ts_waiting), interval '0'), COALESCE(avg(q.ts_waiting), interval '0'),
           COALESCE(sum(q.ts_servicing) FILTER (WHERE q.to_dn IS NOT NULL), interval '0'), COALESCE(avg(q.ts_servicing) FILTER (WHERE q.to_dn IS NOT NULL), interval '0'),
           count(*) FILTER (WHERE q.is_callback)
    FROM rpt_queue_calls(queue_dn_str, start_dt, end_dt) q
    WHERE q.ts_waiting >= COALESCE(wait_interval, interval '0')
    GROUP BY q.q_num
$$;

-- Per queue: agents who answered, calls received and answered, talking time.
CREATE OR REPLACE FUNCTION call_cent_queue_team_proc(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, wait_interval interval, members text, observers text)
RETURNS TABLE (dn varchar, agents_in_q_count integer, received_count bigint, answered_count bigint, total_talk_time interval, avg_talk_time interval)
LANGUAGE sql STABLE AS $$
    SELECT rpt_dn_label(q.q_num), count(DISTINCT q.to_dn) FILTER (WHERE rpt_in_scope(q.to_dn, members, observers))::integer, count(*),
           count(*) FILTER (WHERE q.to_dn IS NOT NULL),
           COALESCE(sum(q.ts_servicing) FILTER (WHERE q.to_dn IS NOT NULL), interval '0'), COALESCE(avg(q.ts_servicing) FILTER (WHERE q.to_dn IS NOT NULL), interval '0')
    FROM rpt_queue_calls(queue_dn_str, start_dt, end_dt) q
    WHERE q.ts_waiting >= COALESCE(wait_interval, interval '0')
    GROUP BY q.q_num
$$;

-- Per queue: calls received, callbacks asked for and callbacks failed.
CREATE OR REPLACE FUNCTION call_cent_callback_proc(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, members text, observers text)
RETURNS TABLE (dn varchar, received_count bigint, callbacks_count bigint, fail_callbacks_count bigint)
LANGUAGE sql STABLE AS $$
    SELECT rpt_dn_label(q.q_num), count(*), count(*) FILTER (WHERE q.is_callback), count(*) FILTER (WHERE q.is_callback AND q.callback_failed)
    FROM rpt_queue_calls(queue_dn_str, start_dt, end_dt) q
    GROUP BY q.q_num
$$;

-- Callbacks that failed.
CREATE OR REPLACE FUNCTION callcent_callbackfailed(quednstr text, startdt timestamptz, enddt timestamptz, members text, observers text)
RETURNS TABLE (calltime timestamptz, dn varchar, callbackno varchar, ringtime interval)
LANGUAGE sql STABLE AS $$
    SELECT q.time_start, rpt_dn_label(q.q_num), q.callback_no, q.ts_polling
    FROM rpt_queue_calls(quednstr, startdt, enddt) q
    WHERE q.is_callback AND q.callback_failed
$$;

-- Per agent and queue: time logged in, calls answered and lost, ringing and talking times.
CREATE OR REPLACE FUNCTION call_cent_queue_agent_proc(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, wait_interval interval, members text, observers text)
RETURNS TABLE (dn varchar, dn_display_name varchar, queue varchar, queue_display_name varchar, logged_in_time interval, lost_count bigint, answered_count bigint,
    answered_percent integer, answered_per_hour_count bigint, ring_time interval, avg_ring_time interval, talk_time interval, avg_talk_time interval)
LANGUAGE sql STABLE AS $$
    WITH calls AS (SELECT * FROM rpt_queue_calls(queue_dn_str, start_dt, end_dt) WHERE ts_waiting >= COALESCE(wait_interval, interval '0')),
    logins AS (SELECT l.q_num, l.agent_dn, sum(LEAST(COALESCE(l.logged_out, end_dt), end_dt) - GREATEST(l.logged_in, start_dt)) AS logged
               FROM callcent_agent_logins l WHERE l.logged_in < end_dt AND COALESCE(l.logged_out, end_dt) > start_dt AND rpt_in_list(l.q_num, queue_dn_str)
               GROUP BY l.q_num, l.agent_dn),
    agents AS (SELECT q_num, to_dn AS agent_dn FROM calls WHERE to_dn IS NOT NULL UNION SELECT q_num, agent_dn FROM logins)
    SELECT a.agent_dn, rpt_name(a.agent_dn), a.q_num, rpt_name(a.q_num), COALESCE(l.logged, interval '0'),
           (SELECT count(*) FROM calls c WHERE c.q_num = a.q_num AND c.to_dn IS NULL),
           count(c.*),
           CASE WHEN (SELECT count(*) FROM calls x WHERE x.q_num = a.q_num) = 0 THEN 0
                ELSE (100 * count(c.*) / (SELECT count(*) FROM calls x WHERE x.q_num = a.q_num))::integer END,
           CASE WHEN COALESCE(extract(epoch FROM l.logged), 0) < 3600 THEN count(c.*) ELSE (count(c.*) * 3600 / extract(epoch FROM l.logged))::bigint END,
           COALESCE(sum(c.ts_waiting), interval '0'), COALESCE(avg(c.ts_waiting), interval '0'),
           COALESCE(sum(c.ts_servicing), interval '0'), COALESCE(avg(c.ts_servicing), interval '0')
    FROM agents a
    LEFT JOIN logins l ON l.q_num = a.q_num AND l.agent_dn = a.agent_dn
    LEFT JOIN calls c ON c.q_num = a.q_num AND c.to_dn = a.agent_dn
    WHERE rpt_in_scope(a.agent_dn, members, observers)
    GROUP BY a.agent_dn, a.q_num, l.logged
$$;

-- Agents' log-ins per queue and day (in the client's time zone) with the day's and the period's totals.
CREATE OR REPLACE FUNCTION fn_rpt__agent_login_history(client_time_zone text, start_dt timestamptz, end_dt timestamptz, queue_dn_str text, agent_dn_str text)
RETURNS TABLE (queue_number varchar, agent_number varchar, agent varchar, logged_day date, logged_in_dt timestamptz, logged_out_dt timestamptz,
    logged_in_interval interval, logged_in_day_interval interval, logged_in_total_interval interval,
    talking_interval interval, talking_day_interval interval, talking_total_interval interval)
LANGUAGE sql STABLE AS $$
    WITH l AS (
        SELECT l.q_num, l.agent_dn, l.logged_in, l.logged_out,
               (l.logged_in AT TIME ZONE COALESCE(NULLIF(client_time_zone, ''), 'UTC'))::date AS day,
               COALESCE(l.logged_out, end_dt) - l.logged_in AS logged,
               (SELECT COALESCE(sum(q.ts_servicing), interval '0') FROM callcent_queuecalls q
                 WHERE q.q_num = l.q_num AND q.to_dn = l.agent_dn AND q.time_start >= l.logged_in AND q.time_start < COALESCE(l.logged_out, end_dt)) AS talking
        FROM callcent_agent_logins l
        WHERE l.logged_in >= start_dt AND l.logged_in < end_dt AND rpt_in_list(l.q_num, queue_dn_str) AND rpt_in_list(l.agent_dn, agent_dn_str))
    SELECT l.q_num, l.agent_dn, (l.agent_dn || ' ' || rpt_name(l.agent_dn))::varchar, l.day, l.logged_in, l.logged_out, l.logged,
           sum(l.logged) OVER (PARTITION BY l.q_num, l.agent_dn, l.day), sum(l.logged) OVER (PARTITION BY l.q_num, l.agent_dn),
           l.talking, sum(l.talking) OVER (PARTITION BY l.q_num, l.agent_dn, l.day), sum(l.talking) OVER (PARTITION BY l.q_num, l.agent_dn)
    FROM l
$$;

-- Chats of a queue in the period on a channel ('all' for every channel).
CREATE OR REPLACE FUNCTION rpt_queue_chats(queues text, from_dt timestamptz, to_dt timestamptz, channel text)
RETURNS TABLE (id integer, queue_no varchar, started timestamptz, is_answered boolean, taken_by varchar, agents bigint)
LANGUAGE sql STABLE AS $$
    SELECT c.id, c.queue_no, min(m.time_sent), COALESCE(bool_or(r.is_answered), false) OR c.taken_by_member_id IS NOT NULL,
           (SELECT t.participant_no FROM chat_conversation_member t WHERE t.id = c.taken_by_member_id),
           (SELECT count(DISTINCT a.participant_no) FROM chat_conversation_member a WHERE a.fkid_conversation = c.id AND a.type = 0)
    FROM chat_conversation c
    JOIN chat_message m ON m.fkid_chat_conversation = c.id
    LEFT JOIN chat_results r ON r.fkid_conversation = c.id
    WHERE c.queue_no IS NOT NULL AND rpt_in_list(c.queue_no, queues) AND (COALESCE(channel, 'all') = 'all' OR c.source = channel)
    GROUP BY c.id
    HAVING min(m.time_sent) >= from_dt AND min(m.time_sent) < to_dt
$$;

-- Per queue: agents, chats coming in, answered and abandoned.
CREATE OR REPLACE FUNCTION fn_rpt__queue_chat_performance(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, participant text)
RETURNS TABLE (queue varchar, queue_display_name varchar, quantity_agents bigint, incoming_count bigint, answered_count bigint, abandoned_count bigint)
LANGUAGE sql STABLE AS $$
    SELECT c.queue_no, rpt_name(c.queue_no), count(DISTINCT c.taken_by), count(*), count(*) FILTER (WHERE c.is_answered), count(*) FILTER (WHERE NOT c.is_answered)
    FROM rpt_queue_chats(queue_dn_str, start_dt, end_dt, participant) c
    GROUP BY c.queue_no
$$;

-- Per agent and queue: chats the agent answered and those the agent took part in.
CREATE OR REPLACE FUNCTION fn_rpt__queue_agent_chat_stat(queue_dn_str text, start_dt timestamptz, end_dt timestamptz, participant text)
RETURNS TABLE (dn varchar, dn_display_name varchar, queue varchar, queue_display_name varchar, answered_count bigint, dealt_with_count bigint)
LANGUAGE sql STABLE AS $$
    SELECT a.participant_no, rpt_name(a.participant_no), c.queue_no, rpt_name(c.queue_no),
           count(DISTINCT c.id) FILTER (WHERE c.taken_by = a.participant_no), count(DISTINCT c.id)
    FROM rpt_queue_chats(queue_dn_str, start_dt, end_dt, participant) c
    JOIN chat_conversation_member a ON a.fkid_conversation = c.id AND a.type = 0
    GROUP BY a.participant_no, c.queue_no
$$;

-- Chats of a queue nobody answered, with the visitor's first message (participant_type: 0 all, 1 external, 2 internal).
CREATE OR REPLACE FUNCTION fn_rpt__abandoned_chats(quednstr text, startdt timestamptz, enddt timestamptz, participant_type integer, members text, observers text)
RETURNS TABLE (chat_id integer, queue_no varchar, queue_display_name varchar, source varchar, participant_name varchar, participant_number varchar,
    participant_email varchar, date_of_request timestamptz, participant_message varchar, reason_for_dealt_with varchar, reason_for_abandoned varchar)
LANGUAGE sql STABLE AS $$
    SELECT c.id, c.queue_no, rpt_name(c.queue_no), conv.source, v.participant_name, COALESCE(v.participant_phone, v.participant_no), v.participant_email, c.started,
           (SELECT m.message FROM chat_message m WHERE m.fkid_chat_conversation = c.id ORDER BY m.time_sent LIMIT 1),
           CASE WHEN r.is_finished THEN r.comments END, CASE WHEN r.is_finished THEN 'Closed unanswered' ELSE 'Not answered' END
    FROM rpt_queue_chats(quednstr, startdt, enddt, 'all') c
    JOIN chat_conversation conv ON conv.id = c.id
    LEFT JOIN chat_results r ON r.fkid_conversation = c.id
    LEFT JOIN LATERAL (SELECT * FROM chat_conversation_member x WHERE x.fkid_conversation = c.id AND x.type = 1 LIMIT 1) v ON true
    WHERE NOT c.is_answered
      AND (COALESCE(participant_type, 0) = 0 OR (participant_type = 1 AND conv.is_external) OR (participant_type = 2 AND NOT conv.is_external))
$$;
