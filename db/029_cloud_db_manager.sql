-- 029: the phone system's parameters, and the prompt sets and their prompts (the installer's prompt-set import)
CREATE TABLE IF NOT EXISTS parameter (
    idparameter serial PRIMARY KEY,
    name varchar(255) NOT NULL,
    value text,
    description text,
    parametertype integer NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS promptlang (
    idpromptlang serial PRIMARY KEY,
    langcode varchar(32),
    culturecode varchar(32),
    promptsettype integer,
    promptsetname varchar(255),
    usealtnumber boolean,
    folder varchar(255),
    version varchar(64),
    description text
);
CREATE TABLE IF NOT EXISTS prompt (
    idprompt serial PRIMARY KEY,
    fkidpromptlang integer REFERENCES promptlang (idpromptlang) ON DELETE CASCADE,
    promptcode varchar(255),
    transcription text,
    file varchar(255)
);
