-- 038 CallHistoryReceiver: the procedures through which a finished call is saved (one transaction
-- a call): its segment records (cl_cdr), the call, its parties and participants, segments,
-- recordings with their participants and the users' own call history rows. The call-log tables
-- (cl_calls, cl_party_info, cl_participants, cl_segments, myphone_callhistory_v14) are 039's,
-- recordings and recording_participant 003's; the procedures name them only when they run.
-- Each save returns the new row's id in its last (INOUT) argument.

-- One segment record of a call as the core reported it, with the durations and billing worked out.
CREATE TABLE IF NOT EXISTS cl_cdr (
    id                     serial PRIMARY KEY,
    call_history_id        varchar,
    event_dt               timestamptz,
    event_id               bigint,
    segment_id             bigint,
    source_party_id        varchar,
    source_caller_number   varchar,
    source_dn              varchar,
    source_dn_type         integer,
    source_display_name    varchar,
    source_party_type      integer,
    dest_party_id          varchar,
    dest_caller_number     varchar,
    dest_dn                varchar,
    dest_dn_type           integer,
    dest_dialing           varchar,
    did_number             varchar,
    started_dt             timestamptz,
    answered_dt            timestamptz,
    terminated_dt          timestamptz,
    terminated_reason      varchar,
    terminated_reason_id   integer,
    terminated_party_id    varchar,
    is_answered            boolean,
    ring_duration          interval,
    talk_duration          interval,
    queue_wait_duration    interval,
    billing_code           varchar(20),
    billing_ratename       varchar(255),
    billing_rate           numeric,
    billing_cost           numeric,
    billing_duration       interval,
    billing_group          varchar(255),
    recording_url          varchar(511),
    replaced_by_segment_id bigint,
    fwd_reason             varchar,
    fwd_reason_id          integer,
    replaced_party_id      varchar,
    replaced_by_party_id   varchar
);

CREATE OR REPLACE PROCEDURE sp_chr__save_cdr(
    call_id varchar, event_dt timestamptz, event_id bigint, segment_id bigint,
    source_party_id varchar, source_caller_number varchar, source_dn varchar, source_dn_type integer,
    source_display_name varchar, source_party_type integer, dest_party_id varchar, dest_caller_number varchar,
    dest_dn varchar, dest_dn_type integer, dest_dialing varchar, did_number varchar,
    started_dt timestamptz, answered_dt timestamptz, terminated_dt timestamptz, terminated_reason varchar,
    terminated_reason_id integer, terminated_party_id varchar, is_answered boolean, ring_duration interval,
    talk_duration interval, queue_wait_duration interval, billing_code varchar, billing_ratename varchar,
    billing_rate numeric, billing_cost numeric, billing_duration interval, billing_group varchar,
    recording_url varchar, replaced_by_segment_id bigint, fwd_reason varchar, fwd_reason_id integer,
    replaced_party_id varchar, replaced_by_party_id varchar)
LANGUAGE sql AS $$
    INSERT INTO cl_cdr (call_history_id, event_dt, event_id, segment_id, source_party_id, source_caller_number,
        source_dn, source_dn_type, source_display_name, source_party_type, dest_party_id, dest_caller_number,
        dest_dn, dest_dn_type, dest_dialing, did_number, started_dt, answered_dt, terminated_dt, terminated_reason,
        terminated_reason_id, terminated_party_id, is_answered, ring_duration, talk_duration, queue_wait_duration,
        billing_code, billing_ratename, billing_rate, billing_cost, billing_duration, billing_group, recording_url,
        replaced_by_segment_id, fwd_reason, fwd_reason_id, replaced_party_id, replaced_by_party_id)
    VALUES (call_id, event_dt, event_id, segment_id, source_party_id, source_caller_number,
        source_dn, source_dn_type, source_display_name, source_party_type, dest_party_id, dest_caller_number,
        dest_dn, dest_dn_type, dest_dialing, did_number, started_dt, answered_dt, terminated_dt, terminated_reason,
        terminated_reason_id, terminated_party_id, is_answered, ring_duration, talk_duration, queue_wait_duration,
        billing_code, billing_ratename, billing_rate, billing_cost, billing_duration, billing_group, recording_url,
        replaced_by_segment_id, fwd_reason, fwd_reason_id, replaced_party_id, replaced_by_party_id);
$$;

CREATE OR REPLACE PROCEDURE sp_chr__save_call(
    call_history_id_prm varchar, start_dt timestamptz, end_dt timestamptz, is_answered boolean,
    ring_duration interval, talk_duration interval, q_wait_duration interval, INOUT call_id integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO cl_calls (start_time, end_time, is_answered, ringing_dur, talking_dur, q_wait_dur)
    VALUES (start_dt, end_dt, is_answered, ring_duration, talk_duration, q_wait_duration)
    RETURNING id INTO call_id;
END $$;

CREATE OR REPLACE PROCEDURE sp_chr__save_participant_info(
    dn_type integer, dn varchar, caller_number varchar, display_name varchar, dn_class integer,
    firstlastname varchar, did_number varchar, crm_contact varchar, INOUT part_info_id integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class, firstlastname, did_number, crm_contact)
    VALUES (dn_type, dn, caller_number, display_name, dn_class, firstlastname, did_number, crm_contact)
    RETURNING id INTO part_info_id;
END $$;

CREATE OR REPLACE PROCEDURE sp_chr__save_participant(
    call_id integer, info_id integer, role integer, is_inbound boolean, end_status integer,
    forward_reason integer, failure_reason integer, start_time timestamptz, answer_time timestamptz,
    end_time timestamptz, billing_code varchar, billing_ratename varchar, billing_rate numeric,
    billing_cost numeric, billing_duration interval, recording_url varchar, billing_group varchar,
    INOUT part_id integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO cl_participants (call_id, info_id, role, is_inbound, end_status, forward_reason, failure_reason,
        start_time, answer_time, end_time, billing_code, billing_ratename, billing_rate, billing_cost,
        billing_duration, recording_url, billing_group)
    VALUES (call_id, info_id, role, is_inbound, end_status, forward_reason, failure_reason,
        start_time, answer_time, end_time, billing_code, billing_ratename, billing_rate, billing_cost,
        billing_duration, recording_url, billing_group)
    RETURNING id INTO part_id;
END $$;

CREATE OR REPLACE PROCEDURE sp_chr__save_segment(
    call_id integer, call_history_id_prm varchar, seq_order integer, seq_group integer, src_part_id integer,
    dst_part_id integer, start_time timestamptz, end_time timestamptz, type integer, action_id integer,
    action_party_id integer, INOUT segment_id integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO cl_segments (call_id, seq_order, seq_group, src_part_id, dst_part_id, start_time, end_time, type,
        action_id, action_party_id)
    VALUES (call_id, seq_order, seq_group, src_part_id, dst_part_id, start_time, end_time, type,
        action_id, action_party_id)
    RETURNING id INTO segment_id;
END $$;

CREATE OR REPLACE PROCEDURE sp_chr__save_recording(
    participant_id integer, recording_url varchar, start_time timestamptz, end_time timestamptz,
    call_type integer, INOUT recording_id integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO recordings (cl_participants_id, recording_url, start_time, end_time, call_type)
    VALUES (participant_id, recording_url, start_time, end_time, call_type)
    RETURNING id_recording INTO recording_id;
END $$;

CREATE OR REPLACE PROCEDURE sp_chr__save_recording_participant(
    recording_id integer, dn_type integer, dn varchar, caller_number varchar, display_name varchar,
    did_number varchar, is_from boolean, crm_contact varchar, INOUT participant_id integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, did_number, is_from, crm_contact)
    VALUES (recording_id, dn_type, dn, caller_number, display_name, did_number, is_from, crm_contact)
    RETURNING id_participant INTO participant_id;
END $$;

CREATE OR REPLACE PROCEDURE sp_chr__save_myphone_callhistory_record(
    call_id integer, calltype integer, dnowner varchar, party_dn varchar, party_dntype integer,
    party_name varchar, party_callerid varchar, via_role integer, via_dn varchar, via_dntype integer,
    via_dnname varchar, via_callerid varchar, start_time timestamptz, established_time timestamptz,
    end_time timestamptz, end_status integer, end_status_hint integer, divert_dn varchar,
    divert_dntype integer, divert_dnname varchar, divert_callerid varchar, dialed_number varchar,
    party_crm_contact varchar, INOUT myphone_id integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO myphone_callhistory_v14 (call_id, calltype, dnowner, party_dn, party_dntype, party_name,
        party_callerid, via_role, via_dn, via_dntype, via_dnname, via_callerid, start_time, established_time,
        end_time, end_status, end_status_hint, divert_dn, divert_dntype, divert_dnname, divert_callerid,
        dialed_number, party_crm_contact)
    VALUES (call_id, calltype, dnowner, party_dn, party_dntype, party_name,
        party_callerid, via_role, via_dn, via_dntype, via_dnname, via_callerid, start_time, established_time,
        end_time, end_status, end_status_hint, divert_dn, divert_dntype, divert_dnname, divert_callerid,
        dialed_number, party_crm_contact)
    RETURNING idmpch14 INTO myphone_id;
END $$;
