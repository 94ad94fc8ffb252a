-- The main database (Connection.DBConnectString, EWDataContext): users, departments, the
-- current state of each user and the log of their actions. PostgreSQL with the SQL Server
-- stand-in's T-SQL built-ins (stubs/SqlServer/tsql.sql) loaded first.

CREATE TABLE Misadex_Users (
    UID int PRIMARY KEY,
    UserID varchar(20) NOT NULL,
    FirstName varchar(50) NOT NULL DEFAULT '',
    LastName varchar(50) NOT NULL DEFAULT '',
    NickName varchar(50) NOT NULL DEFAULT '',
    WindowsUser varchar(100) NOT NULL DEFAULT ''
);

CREATE TABLE Misadex_eReg_Departments (
    DeptID int PRIMARY KEY,
    Department varchar(50) NOT NULL,
    IsPause boolean NOT NULL DEFAULT false,
    IsInternal boolean NOT NULL DEFAULT false,
    CanDisturbe boolean NOT NULL DEFAULT false,
    AtPhone boolean NOT NULL DEFAULT false,
    SumTime boolean NOT NULL DEFAULT false,
    LockToLocalNet boolean NOT NULL DEFAULT false,
    EasyfreightLocation varchar(50)
);

-- One row per user; RegTime is when the current department was entered.
CREATE TABLE Misadex_eReg_UserState (
    UID int PRIMARY KEY,
    DeptID int NOT NULL,
    Activity int NOT NULL DEFAULT 0,
    LoggedIn datetime,
    LoggedOut datetime,
    RegTime datetime,
    PhoneState varchar(50),
    StatusText varchar(200) NOT NULL DEFAULT ''
);

CREATE TABLE Misadex_eReg_UserDept (
    UID int NOT NULL,
    DeptID int NOT NULL
);

CREATE TABLE Misadex_eReg_UserStateLog (
    LogID serial PRIMARY KEY,
    UID int NOT NULL,
    RegAction int NOT NULL,
    RegValue int NOT NULL,
    RegTime datetime NOT NULL,
    StatusText varchar(200) NOT NULL DEFAULT '',
    Transferred int NOT NULL DEFAULT 0
);

-- Vacation (IsSick false) and sick days (IsSick true), one row per user and day.
CREATE TABLE Misadex_eReg_Absence (
    UID int NOT NULL,
    AbsenceDate datetime NOT NULL,
    IsSick boolean NOT NULL DEFAULT false
);

CREATE TABLE EW$Sælger (
    Kode varchar(20) PRIMARY KEY,
    Mobiltlf varchar(30),
    MedlemAfGrp varchar(250),
    Status int NOT NULL DEFAULT 1
);

-- A seller's (Afs) visit on a date (Dato).
CREATE TABLE EW$Visitlog (
    Dato datetime NOT NULL,
    Afs varchar(20) NOT NULL
);

CREATE TABLE ErrorLog (
    LogTime datetime NOT NULL,
    Source varchar(200),
    Message text
);

CREATE FUNCTION dbo.Misadex_DateOfDateTime(d datetime) RETURNS datetime
    AS $$ SELECT date_trunc('day', d)::datetime $$ LANGUAGE sql IMMUTABLE;

CREATE FUNCTION Misadex_eReg_GetVacationDays() RETURNS TABLE (uid int, date datetime)
    AS $$ SELECT UID, AbsenceDate FROM Misadex_eReg_Absence WHERE NOT IsSick ORDER BY UID, AbsenceDate $$ LANGUAGE sql;

CREATE FUNCTION Misadex_eReg_GetSickDays() RETURNS TABLE (uid int, days int)
    AS $$ SELECT UID, COUNT(*)::int FROM Misadex_eReg_Absence WHERE IsSick GROUP BY UID ORDER BY UID $$ LANGUAGE sql;

-- Minutes spent so far by the checked-in users in each department that sums its time.
CREATE FUNCTION Misadex_eReg_GetDepartmentSum() RETURNS TABLE (DeptID int, Minutes int)
    AS $$ SELECT d.DeptID, COALESCE(SUM(EXTRACT(EPOCH FROM GETDATE() - s.RegTime) / 60), 0)::int
          FROM Misadex_eReg_Departments d
          LEFT JOIN Misadex_eReg_UserState s ON s.DeptID = d.DeptID AND s.Activity = 1
          WHERE d.SumTime GROUP BY d.DeptID ORDER BY d.DeptID $$ LANGUAGE sql;

-- Keeps the user state current: 1 checks in, 2 and 3 check out, 101 changes department.
CREATE FUNCTION Misadex_eReg_UserStateLog_Apply() RETURNS trigger AS $$
BEGIN
    UPDATE Misadex_eReg_UserState SET
        Activity = CASE WHEN NEW.RegAction = 1 THEN 1 WHEN NEW.RegAction IN (2, 3) THEN 0 ELSE Activity END,
        LoggedIn = CASE WHEN NEW.RegAction = 1 THEN NEW.RegTime ELSE LoggedIn END,
        LoggedOut = CASE WHEN NEW.RegAction IN (2, 3) THEN NEW.RegTime ELSE LoggedOut END,
        DeptID = CASE WHEN NEW.RegAction = 101 THEN NEW.RegValue ELSE DeptID END,
        RegTime = NEW.RegTime,
        StatusText = NEW.StatusText
    WHERE UID = NEW.UID;
    RETURN NEW;
END $$ LANGUAGE plpgsql;

CREATE TRIGGER Misadex_eReg_UserStateLog_Insert AFTER INSERT ON Misadex_eReg_UserStateLog
    FOR EACH ROW EXECUTE FUNCTION Misadex_eReg_UserStateLog_Apply();
