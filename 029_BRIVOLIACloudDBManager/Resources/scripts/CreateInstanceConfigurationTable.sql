CREATE TABLE :{InstanceDBConfigurationTable} (LIKE masterprofile_template INCLUDING ALL)
--SPLIT_INTO_COMMANDS
INSERT INTO :{InstanceDBConfigurationTable} SELECT * FROM masterprofile_template
--SPLIT_INTO_COMMANDS
INSERT INTO :{InstanceDBConfigurationTable} VALUES ('INSTANCE_ID', :InstanceId, true, false), ('PROVISIONING_FOLDER_ROOT', :ProvisioningFolderRoot, true, true), ('SIPPORT', CAST(:SIPPort AS text), false, true), ('WEB_ROOT_EXT_SEC', '', false, true), ('PROVISIONING_FOLDER', '', false, true)
