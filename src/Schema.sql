-- Schema of the licence database (SQLite): the licence table with the one row of a fresh
-- install (no key, trial from now), and the user table that UserList reads.
CREATE TABLE LicenceKeys (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    SerialNumber    TEXT,
    Key             TEXT,
    SetupTime       DATETIME NOT NULL,
    SendMailTime    DATETIME,
    IsActive        BIT NOT NULL,
    IsNotifyExpired BIT NOT NULL
);

CREATE TABLE Users (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    Name     TEXT,
    Email    TEXT,
    RoleType INTEGER NOT NULL
);

INSERT INTO LicenceKeys (SetupTime, IsActive, IsNotifyExpired)
VALUES (strftime('%Y-%m-%d %H:%M:%f', 'now'), 0, 0);
