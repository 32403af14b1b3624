-- 047 queue engine (DbWriter): queue call records, unanswered agent rings and agent log-in
-- states, inserted with the columns below. 006's backup reads these tables too, so each table is
-- declared here column by column (the union of every part's columns, in any load order).
CREATE TABLE IF NOT EXISTS callcent_queuecalls ();
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS q_num varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS time_start timestamptz;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS time_end timestamptz;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_waiting interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_polling interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_servicing interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS ts_locating interval;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS count_polls integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS count_dialed integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS count_rejected integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS count_dials_timed integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS reason_noanswercode integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS reason_failcode integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS reason_noanswerdesc varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS reason_faildesc varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS call_history_id varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS q_cal varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS from_userpart varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS from_displayname varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS to_dialednum varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS to_dn varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS to_dntype integer;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS cb_num varchar;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS call_result text;
ALTER TABLE callcent_queuecalls ADD COLUMN IF NOT EXISTS is_agent boolean;

CREATE TABLE IF NOT EXISTS callcent_ag_dropped_calls ();
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS q_num varchar;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS ag_num varchar;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS time_start timestamptz;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS time_end timestamptz;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS reason_noanswercode integer;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS reason_noanswerdesc varchar;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS call_history_id varchar;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS q_call_history_id varchar;
ALTER TABLE callcent_ag_dropped_calls ADD COLUMN IF NOT EXISTS ts_polling interval;

CREATE TABLE IF NOT EXISTS callcent_ag_queuestatus ();
ALTER TABLE callcent_ag_queuestatus ADD COLUMN IF NOT EXISTS q_num varchar;
ALTER TABLE callcent_ag_queuestatus ADD COLUMN IF NOT EXISTS ag_num varchar;
ALTER TABLE callcent_ag_queuestatus ADD COLUMN IF NOT EXISTS timeofupdate timestamptz;
ALTER TABLE callcent_ag_queuestatus ADD COLUMN IF NOT EXISTS is_loggedin_in_queue boolean;
ALTER TABLE callcent_ag_queuestatus ADD COLUMN IF NOT EXISTS is_loggedin_in_allqueues boolean;
