CREATE DATABASE :{CloudServerManagementDatabase}
