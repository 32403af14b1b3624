-- 067: the distributed token cache of the sign-in library (Microsoft.Extensions.Caching.Postgres's
-- table layout); the cache is set not to make its table, so it must exist.
CREATE SCHEMA IF NOT EXISTS private;

CREATE TABLE IF NOT EXISTS private.msal_token_cache (
    id character varying(449) COLLATE pg_catalog."C" NOT NULL PRIMARY KEY,
    value bytea NOT NULL,
    expiresattime timestamp with time zone NOT NULL,
    slidingexpirationinseconds bigint,
    absoluteexpiration timestamp with time zone
);

CREATE INDEX IF NOT EXISTS ix_msal_token_cache_expiresattime ON private.msal_token_cache (expiresattime);
