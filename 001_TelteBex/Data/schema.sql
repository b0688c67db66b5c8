-- The client's database, TelteBex.db, as the DAL's SQL reads it.
CREATE TABLE TaskManagement (
    TaskId TEXT PRIMARY KEY,
    TaskFileName TEXT,
    TaskClientSavePath TEXT,
    TaskUser TEXT,
    TaskFileType TEXT,
    TaskStatus INTEGER,
    TaskDownloadUrl TEXT,
    TaskUploadUrl TEXT,
    TaskServerSavePath TEXT,
    TaskUploadProgress TEXT,
    TaskDownloadProgress TEXT,
    TaskConfig TEXT,
    TaskSubmitConfig TEXT,
    TaskNodeTag TEXT,
    TaskFilePath TEXT,
    TaskCreateTime TEXT,
    TaskMsgInfo TEXT,
    TaskErrInfo TEXT,
    TaskSpareJson TEXT,
    TaskSpare1 TEXT,
    TaskSpare2 TEXT,
    TaskSpare3 TEXT,
    TaskSpare4 TEXT,
    TaskSpare5 TEXT
);

CREATE TABLE FileManagement (
    TaskId TEXT PRIMARY KEY,
    TaskFileName TEXT,
    TaskFilePath TEXT,
    TaskFileSize TEXT,
    TaskUploadUrl TEXT,
    TaskUploadProgress TEXT,
    TaskStatus INTEGER,
    TaskServerSavePath TEXT,
    TaskNodeTag TEXT,
    TaskCreateTime TEXT,
    TaskUser TEXT,
    TaskSpare1 TEXT,
    TaskSpare2 TEXT
);

CREATE TABLE SysSetting (
    SysKey TEXT PRIMARY KEY,
    SysValue TEXT
);

INSERT INTO SysSetting (SysKey, SysValue) VALUES ('DownloadDirectory', '');
INSERT INTO SysSetting (SysKey, SysValue) VALUES ('Plugintype', '0');
INSERT INTO SysSetting (SysKey, SysValue) VALUES ('PluginContent', '');
INSERT INTO SysSetting (SysKey, SysValue) VALUES ('BlendSoftWarePath', '');
INSERT INTO SysSetting (SysKey, SysValue) VALUES ('C4dSoftWarePath', '');
