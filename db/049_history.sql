-- 049 MyPhoneServer history and queues: the columns its queue-call queries (DBUtils.cs) read and
-- write on the queue-call table that 047 declares. Re-runnable and order-free.
CREATE SEQUENCE IF NOT EXISTS scallcent_queuecalls;
CREATE TABLE IF NOT EXISTS callcent_queuecalls ();
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS idcallcent_queuecalls integer NOT NULL DEFAULT nextval('scallcent_queuecalls');
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS q_num varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS time_start timestamp with time zone;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_waiting interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_polling interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS reason_noanswercode integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS reason_failcode integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS from_userpart varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS from_displayname varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS deal_status integer NOT NULL DEFAULT 0;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS is_visible boolean NOT NULL DEFAULT true;
