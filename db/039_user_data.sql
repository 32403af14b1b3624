-- 039 BRIVOLIAUserData: refresh tokens (EF Core RefreshTokenDataContext, RefreshToken entity).
CREATE SCHEMA IF NOT EXISTS private;
CREATE TABLE IF NOT EXISTS private.refresh_tokens (
    id                   serial PRIMARY KEY,
    username             varchar NOT NULL,
    display_name         varchar,
    token                varchar NOT NULL UNIQUE,
    created              timestamptz NOT NULL,
    created_by_useragent varchar NOT NULL,
    created_by_ip        varchar NOT NULL,
    used                 timestamptz NOT NULL,
    used_by_useragent    varchar NOT NULL,
    used_by_ip           varchar NOT NULL,
    expires              timestamptz NOT NULL,
    revoked              timestamptz,
    revoked_by_ip        varchar,
    reason_revoked       integer,
    sliding_exp          boolean NOT NULL
);
