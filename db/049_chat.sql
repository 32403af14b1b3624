-- 049 MyPhoneServer chat: the columns its chat code (ChatManager, ChatTemplates, QueueChatMonitoring)
-- reads and writes beyond those 039 and 006 declare. Every table is declared column by column, so
-- loading in any order gives the union of every part's columns.

-- Chat templates: categories (owned by a group's number), languages and the templates.
CREATE SEQUENCE IF NOT EXISTS sq_chattemplate_category;
CREATE SEQUENCE IF NOT EXISTS sq_chattemplate_language;
CREATE SEQUENCE IF NOT EXISTS sq_chattemplate;
CREATE TABLE IF NOT EXISTS chattemplate_category ();
ALTER TABLE chattemplate_category ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('sq_chattemplate_category');
ALTER TABLE chattemplate_category ADD COLUMN IF NOT EXISTS name varchar;
ALTER TABLE chattemplate_category ADD COLUMN IF NOT EXISTS dn_number varchar;
ALTER TABLE chattemplate_category ADD COLUMN IF NOT EXISTS order_index integer NOT NULL DEFAULT 0;
CREATE TABLE IF NOT EXISTS chattemplate_language ();
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('sq_chattemplate_language');
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS name varchar;
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS locale_id varchar;
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS icon varchar;
ALTER TABLE chattemplate_language ADD COLUMN IF NOT EXISTS order_index integer NOT NULL DEFAULT 0;
CREATE TABLE IF NOT EXISTS chattemplate ();
ALTER TABLE chattemplate ADD COLUMN IF NOT EXISTS id integer NOT NULL DEFAULT nextval('sq_chattemplate');
ALTER TABLE chattemplate ADD COLUMN IF NOT EXISTS fkid_category integer;
ALTER TABLE chattemplate ADD COLUMN IF NOT EXISTS fkid_language integer;
ALTER TABLE chattemplate ADD COLUMN IF NOT EXISTS name varchar;
ALTER TABLE chattemplate ADD COLUMN IF NOT EXISTS template varchar;
