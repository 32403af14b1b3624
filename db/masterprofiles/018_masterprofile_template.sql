-- 018 Updater2Db (and 029): the management database masterprofiles, beside the instance's database:
-- the installation's parameters by name, DB_VERSION among them (the schema version the updater
-- compares its versioned script blocks with).
CREATE TABLE IF NOT EXISTS masterprofile_template (
    instanceparamname  varchar(255) PRIMARY KEY,
    instanceparamvalue text,
    placeholdersparam  boolean NOT NULL DEFAULT false,
    initialization     boolean NOT NULL DEFAULT false
);
