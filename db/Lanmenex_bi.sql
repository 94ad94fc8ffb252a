-- The reporting warehouse (BIConn.DBConnectString, eRegDataContext): the dimensions and the
-- time registrations that TimeRegFiller stages. PostgreSQL with the SQL Server stand-in's
-- T-SQL built-ins (stubs/SqlServer/tsql.sql) loaded first.

-- One row per second of a day; IDs start at 1, since TimeReg reads 0 as not found.
CREATE TABLE DimTime (
    TimeID int PRIMARY KEY,
    TimDateTime datetime NOT NULL,
    TimHour int NOT NULL,
    TimMinute int NOT NULL,
    TimSecond int NOT NULL
);
INSERT INTO DimTime
    SELECT s + 1, '1900-01-01'::timestamp + s * interval '1 second', s / 3600, s / 60 % 60, s % 60
    FROM generate_series(0, 86399) s;

CREATE TABLE DimDate (
    DateID int PRIMARY KEY,
    CalDateTime datetime NOT NULL,
    CalYear int NOT NULL,
    CalMonth int NOT NULL,
    CalMonthDay int NOT NULL
);
INSERT INTO DimDate
    SELECT to_char(d, 'YYYYMMDD')::int, d, EXTRACT(YEAR FROM d), EXTRACT(MONTH FROM d), EXTRACT(DAY FROM d)
    FROM generate_series('2000-01-01'::timestamp, '2099-12-31', interval '1 day') d;

CREATE TABLE DimWorkArea (
    WorkAreaID serial PRIMARY KEY,
    WorkArea varchar(50) NOT NULL,
    DeptID int NOT NULL
);

CREATE TABLE DimEmployee (
    EmployeeID serial PRIMARY KEY,
    UID int NOT NULL,
    Initials varchar(20),
    FirstName varchar(50),
    LastName varchar(50),
    FullName varchar(101),
    NickName varchar(50)
);

CREATE TABLE FactRegTime (
    RegEmployeeID int NOT NULL,
    RegWorkAreaID int NOT NULL,
    RegTimeBeginID int NOT NULL,
    RegTimeEndID int NOT NULL,
    RegDateID int NOT NULL,
    RegMinutes int NOT NULL,
    Correction int NOT NULL,
    Minutes int NOT NULL,
    RegOK int NOT NULL
);

CREATE TABLE Gennemsnit (
    UID int NOT NULL,
    MinutesAveragePaid decimal(18, 2) NOT NULL,
    MinutesAverageUnpaid decimal(18, 2) NOT NULL,
    CalculationDateReference datetime NOT NULL,
    MinutesTotalPaid int NOT NULL,
    MinutesTotalUnpaid int NOT NULL,
    NumWorkdays int NOT NULL
);

-- One row per employee and day: first check-in, last check-out, paid minutes and minutes in
-- the pause departments of TimeReg (0, 810, 812, 850).
CREATE FUNCTION dbo.TimeAll(FromDate datetime, ToDate datetime)
    RETURNS TABLE (FullName varchar, Komme datetime, Gaa datetime, Lønnet int, Pause int, CalDateTime datetime)
    AS $$ SELECT e.FullName,
                 MIN(d.CalDateTime + (b.TimDateTime - '1900-01-01'))::datetime,
                 MAX(d.CalDateTime + (t.TimDateTime - '1900-01-01'))::datetime,
                 SUM(CASE WHEN w.DeptID NOT IN (0, 810, 812, 850) AND f.Minutes > 0 THEN f.Minutes ELSE 0 END)::int,
                 SUM(CASE WHEN w.DeptID IN (0, 810, 812, 850) AND f.Minutes > 0 THEN f.Minutes ELSE 0 END)::int,
                 d.CalDateTime
          FROM FactRegTime f
          JOIN DimEmployee e ON e.EmployeeID = f.RegEmployeeID
          JOIN DimDate d ON d.DateID = f.RegDateID
          JOIN DimWorkArea w ON w.WorkAreaID = f.RegWorkAreaID
          LEFT JOIN DimTime b ON b.TimeID = f.RegTimeBeginID
          LEFT JOIN DimTime t ON t.TimeID = f.RegTimeEndID
          WHERE d.CalDateTime BETWEEN FromDate AND ToDate
          GROUP BY e.EmployeeID, e.FullName, d.CalDateTime $$ LANGUAGE sql;
