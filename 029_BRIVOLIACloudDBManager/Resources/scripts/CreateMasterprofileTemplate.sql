CREATE TABLE IF NOT EXISTS masterprofile_template (instanceparamname varchar(255) PRIMARY KEY, instanceparamvalue text, placeholdersparam boolean NOT NULL DEFAULT false, initialization boolean NOT NULL DEFAULT false)
--SPLIT_INTO_COMMANDS
DELETE FROM masterprofile_template
--SPLIT_INTO_COMMANDS
INSERT INTO masterprofile_template VALUES ('MLSRVADDR', :MailServerHost, false, true), ('MLSRVPORT', :MailServerPort, false, true), ('MLUSER', :MailServerUser, false, true), ('MLPASS', :MailServerPassword, false, true), ('MLFROMADDR', :MailFromAddress, false, true), ('NETWORK_INSTALLATION', :NetworkInstallation, false, true)
