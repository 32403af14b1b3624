-- 042 BRIVOLIAAuditLog: audit trail written by AuditLog, read by AuditLogService and the 059 audit report.
CREATE TABLE IF NOT EXISTS audit_log (
    id          serial PRIMARY KEY,
    time_stamp  timestamptz NOT NULL DEFAULT now(),
    source      integer,
    user_name   varchar,
    ip          inet,
    action      integer NOT NULL,
    object_type integer NOT NULL,
    object_name varchar,
    prev_data   varchar,
    new_data    varchar
);
