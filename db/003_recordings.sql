-- 003 BRIVOLIARecordings: call recordings and their participants (written by 038, read and updated by
-- 003), and the DN / group membership tables that the recordings visibility query joins.
CREATE TABLE IF NOT EXISTS recordings (
    id_recording       serial PRIMARY KEY,
    cl_participants_id integer NOT NULL,
    recording_url      varchar NOT NULL,
    start_time         timestamptz NOT NULL,
    end_time           timestamptz NOT NULL,
    call_type          integer NOT NULL DEFAULT 0,
    transcription      varchar,
    summary            varchar,
    sentiment_score    integer,
    result             integer,
    archived           boolean NOT NULL DEFAULT false,
    archived_url       varchar
);
CREATE TABLE IF NOT EXISTS recording_participant (
    id_participant  serial PRIMARY KEY,
    fkid_recordings integer NOT NULL REFERENCES recordings (id_recording) ON DELETE CASCADE,
    dn_type         integer NOT NULL,
    dn              varchar,
    caller_number   varchar,
    display_name    varchar,
    did_number      varchar,
    is_from         boolean NOT NULL,
    crm_contact     varchar
);
CREATE TABLE IF NOT EXISTS dn (
    iddn  integer PRIMARY KEY,
    value varchar NOT NULL
);
CREATE TABLE IF NOT EXISTS dngrp (
    fkiddn  integer NOT NULL,
    fkidgrp integer NOT NULL
);
