CREATE DATABASE :{ConfigurationDatabaseName} OWNER :{ConfigurationDatabaseUser}
