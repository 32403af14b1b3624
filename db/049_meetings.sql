-- 049 MyPhoneServer web meetings: the columns its meeting reports (RequestPutWebMeetingReports2) write
-- to meetingsession beyond those 025 and 006 declare, and the two tables its meeting details
-- (RequestGetMeetingDetails) read: the core's record of scheduled conferences that ran (statistics)
-- and their details by organizer (schedconf_details). Re-runnable and order-free.
CREATE SEQUENCE IF NOT EXISTS seqmeetingsession;
CREATE TABLE IF NOT EXISTS meetingsession ();
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('seqmeetingsession');
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS meetingid varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS sessionid varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS meetingtitle varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS organizer_extension varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS organizer_name varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS organizer_email varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS duration interval;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS bandwidth_up integer;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS bandwidth_down integer;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS participants integer;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS maxparticipants integer;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS invites integer;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS openlinks integer;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS recorded boolean;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS mcu varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS meetingbegin timestamptz;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS pv_meeting_objects varchar;
ALTER TABLE meetingsession ADD COLUMN IF NOT EXISTS report varchar;

CREATE SEQUENCE IF NOT EXISTS seqstatistics;
CREATE TABLE IF NOT EXISTS statistics ();
ALTER TABLE statistics ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('seqstatistics');
ALTER TABLE statistics ADD COLUMN IF NOT EXISTS action varchar;
ALTER TABLE statistics ADD COLUMN IF NOT EXISTS successful boolean;
ALTER TABLE statistics ADD COLUMN IF NOT EXISTS sourceno varchar;
ALTER TABLE statistics ADD COLUMN IF NOT EXISTS begintime timestamp;
ALTER TABLE statistics ADD COLUMN IF NOT EXISTS pv_meeting_objects varchar;

CREATE TABLE IF NOT EXISTS schedconf_details ();
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS id integer;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS queue varchar;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS begintime timestamp;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS endtime timestamp;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS schedconf_detail varchar;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS agents varchar[];
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS reply_mode varchar;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS reply_to_id uuid;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS reminder_id uuid;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS eng_type varchar;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS statusname varchar;
ALTER TABLE schedconf_details ADD COLUMN IF NOT EXISTS statstatus varchar;
