UPDATE :{InstanceMasterProfileTableName} SET instanceparamvalue = :WebRootExternalSecure WHERE instanceparamname = 'WEB_ROOT_EXT_SEC'
--SPLIT_INTO_COMMANDS
UPDATE :{InstanceMasterProfileTableName} SET instanceparamvalue = '@PROVISIONING_FOLDER_ROOT@/' || :CustomerProvisingFolder WHERE instanceparamname = 'PROVISIONING_FOLDER'
