-- 039 BRIVOLIAUserData: the user's chat, call history and scheduled reports, cleared on check-out and
-- extension delete (UserDataService). Columns are those that the parts' SQL reads or writes
-- (039, 049 chat, 038 call history, 059/025 scheduled reports); id sequences and table
-- dependencies are those the backup restore (006) names.

-- Chat: conversations, their members and result, messages and each member's copy of a message.
CREATE SEQUENCE IF NOT EXISTS schat_conversation;
CREATE TABLE IF NOT EXISTS chat_conversation (
    id                 integer PRIMARY KEY DEFAULT nextval('schat_conversation'),
    party              varchar,
    is_external        boolean NOT NULL DEFAULT false,
    queue_no           varchar,
    public_name        varchar,
    cnv_gid            varchar,
    taken_by_member_id integer,
    taken_at           timestamptz
);

CREATE SEQUENCE IF NOT EXISTS schat_conversation_member;
CREATE TABLE IF NOT EXISTS chat_conversation_member (
    id                integer PRIMARY KEY DEFAULT nextval('schat_conversation_member'),
    fkid_conversation integer REFERENCES chat_conversation (id) ON DELETE CASCADE,
    participant_no    varchar,
    participant_pbx   varchar,
    participant_name  varchar,
    participant_email varchar,
    participant_phone varchar,
    participant_ip    varchar,
    group_no          varchar,
    conversation_name varchar,
    user_data         varchar,
    member_gid        varchar,
    type              integer,
    is_removed        boolean NOT NULL DEFAULT false,
    is_whisperer      boolean NOT NULL DEFAULT false,
    moderator         boolean NOT NULL DEFAULT false,
    is_archived       boolean NOT NULL DEFAULT false,
    is_transferred    boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS chat_results (
    fkid_conversation integer PRIMARY KEY REFERENCES chat_conversation (id) ON DELETE CASCADE,
    is_finished       boolean NOT NULL DEFAULT false,
    is_answered       boolean NOT NULL DEFAULT false,
    close_reason      integer NOT NULL DEFAULT 0,
    closed_at         timestamptz,
    rating            integer,
    comments          varchar,
    participants_gid  varchar
);

-- chat_message and chat_participant: the column order fits 025's positional INSERTs (CloseChatTask);
-- 020 loads first and declares both the same way.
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

-- Call log: a call, the parties' identities, each party's part in a call and the call's segments.
CREATE SEQUENCE IF NOT EXISTS sqcl_calls;
CREATE TABLE IF NOT EXISTS cl_calls (
    id          integer PRIMARY KEY DEFAULT nextval('sqcl_calls'),
    start_time  timestamptz,
    end_time    timestamptz,
    is_answered boolean,
    ringing_dur interval,
    talking_dur interval,
    q_wait_dur  interval
);

CREATE SEQUENCE IF NOT EXISTS sqcl_party_info;
CREATE TABLE IF NOT EXISTS cl_party_info (
    id            integer PRIMARY KEY DEFAULT nextval('sqcl_party_info'),
    dn_type       integer,
    dn            varchar,
    caller_number varchar,
    display_name  varchar,
    dn_class      integer,
    firstlastname varchar,
    did_number    varchar,
    crm_contact   varchar
);

CREATE SEQUENCE IF NOT EXISTS sqcl_participants;
CREATE TABLE IF NOT EXISTS cl_participants (
    id               integer PRIMARY KEY DEFAULT nextval('sqcl_participants'),
    call_id          integer REFERENCES cl_calls (id),
    info_id          integer REFERENCES cl_party_info (id),
    role             integer,
    is_inbound       boolean,
    end_status       integer,
    forward_reason   integer,
    failure_reason   integer,
    start_time       timestamptz,
    answer_time      timestamptz,
    end_time         timestamptz,
    billing_code     varchar,
    billing_ratename varchar,
    billing_rate     numeric,
    billing_cost     numeric,
    billing_duration interval,
    recording_url    varchar,
    billing_group    varchar
);

CREATE SEQUENCE IF NOT EXISTS sqcl_segments;
CREATE TABLE IF NOT EXISTS cl_segments (
    id              integer PRIMARY KEY DEFAULT nextval('sqcl_segments'),
    call_id         integer REFERENCES cl_calls (id),
    seq_order       integer,
    seq_group       integer,
    src_part_id     integer REFERENCES cl_participants (id),
    dst_part_id     integer REFERENCES cl_participants (id),
    start_time      timestamptz,
    end_time        timestamptz,
    type            integer,
    action_id       integer,
    action_party_id integer REFERENCES cl_participants (id)
);

-- A user's own view of a call (dnowner is the user's number).
CREATE SEQUENCE IF NOT EXISTS sq_mpch_14;
CREATE TABLE IF NOT EXISTS myphone_callhistory_v14 (
    idmpch14           integer PRIMARY KEY DEFAULT nextval('sq_mpch_14'),
    call_id            integer,
    calltype           integer,
    dnowner            varchar,
    party_dn           varchar,
    party_dntype       integer,
    party_name         varchar,
    party_callerid     varchar,
    party_crm_contact  varchar,
    via_role           integer,
    via_dn             varchar,
    via_dntype         integer,
    via_dnname         varchar,
    via_callerid       varchar,
    start_time         timestamptz,
    established_time   timestamptz,
    end_time           timestamptz,
    end_status         integer,
    end_status_hint    integer,
    divert_dn          varchar,
    divert_dntype      integer,
    divert_dnname      varchar,
    divert_callerid    varchar,
    dialed_number      varchar,
    has_quality_report boolean NOT NULL DEFAULT false
);

-- Deletes the call-log history of an entity (a DN number): every call in which a party with
-- that number took part, with its segments and participants, and the number's party records.
CREATE OR REPLACE FUNCTION sp_delete_mcm_entity_cl_call_history(num text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    ids integer[] := ARRAY(SELECT p.call_id FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id WHERE i.dn = num);
BEGIN
    DELETE FROM cl_segments WHERE call_id = ANY (ids);
    DELETE FROM cl_participants WHERE call_id = ANY (ids);
    DELETE FROM cl_calls WHERE id = ANY (ids);
    DELETE FROM cl_party_info WHERE dn = num;
END $$;

-- Reports a user has scheduled to be mailed (dn is the owner's number).
CREATE SEQUENCE IF NOT EXISTS sq_scheduled_reports;
CREATE TABLE IF NOT EXISTS scheduled_reports (
    id                 integer PRIMARY KEY DEFAULT nextval('sq_scheduled_reports'),
    dn                 varchar NOT NULL,
    name               varchar NOT NULL,
    type               integer NOT NULL,
    schedule_type      integer NOT NULL,
    filter_description varchar NOT NULL,
    report_link        varchar NOT NULL,
    report_params      varchar NOT NULL,
    email_addresses    varchar NOT NULL
);
