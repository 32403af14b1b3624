-- 040 BRIVOLIA (Authorization): signing keys of the web tokens (EF Core JwtSigningKeysContext,
-- KeyMaterial entity, keyed by key_id). Columns as the backup names them, plus the private key
-- (parameters), which the backup leaves out.
CREATE SCHEMA IF NOT EXISTS private;
CREATE TABLE IF NOT EXISTS private.jwt_signing_keys ();
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS id integer;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS key_id varchar;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS type varchar;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS parameters text;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS public_key text;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS is_revoked boolean;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS revoked_reason varchar;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS creation_date timestamptz;
ALTER TABLE private.jwt_signing_keys ADD COLUMN IF NOT EXISTS expired_at timestamptz;
