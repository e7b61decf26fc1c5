-- The site's SQLite database: sqlite3 App_Data/security.db < App_Data/schema.sql

CREATE TABLE [XWCG_Scheme] (
    GUID TEXT PRIMARY KEY,
    Description TEXT,
    validUntil DATE                 -- NULL: no end date
);

CREATE TABLE [XWCG_Log] (
    SchemeGUID TEXT, extra1 TEXT, LICID TEXT, LCID TEXT, LicenseKey TEXT, VersionID TEXT, WindowsUser TEXT, LocalIP TEXT,
    extra2 TEXT, User TEXT, extra3 TEXT, extra4 TEXT, extra5 TEXT, extra6 TEXT, ErrorCode INTEGER, Params TEXT
);

CREATE TABLE [NinjaLicensing_License] (
    LicenseKey TEXT PRIMARY KEY,
    IsActive INTEGER NOT NULL DEFAULT 1,
    LicenseDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE [NinjaLicensing_LicenseToSchemeRelation] (
    LicenseKey TEXT NOT NULL,
    SchemeGUID TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE [NinjaLicensing_LicenseToTelephoneRelation] (
    LicenseKey TEXT NOT NULL,
    LICID TEXT NOT NULL,
    IsRemoved INTEGER NOT NULL DEFAULT 0,
    VersionID TEXT,
    LocalIP TEXT,
    WindowsUser TEXT
);

CREATE TABLE [NinjaLicensing_LicenseLog] (
    LicenseKey TEXT, LICID TEXT, VersionID TEXT, PhoneStatus INTEGER, Reason INTEGER
);

CREATE TABLE [Config] (
    ID INTEGER PRIMARY KEY,
    LogLicenseValidation INTEGER NOT NULL
);

INSERT INTO [Config] VALUES (0, 1);
