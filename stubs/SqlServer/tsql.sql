-- Stand-in for Microsoft SQL Server for this project's tests and example (TDS on loopback, statements
-- run on PostgreSQL): the T-SQL built-ins that the project's SQL uses, loaded into each database
-- before its schema. Objects live in schema dbo, which comes first on the search path.
CREATE SCHEMA IF NOT EXISTS dbo;
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database()); END $$;
SET search_path = dbo, public;

-- SQL Server's datetime (1/300 s resolution; milliseconds here).
CREATE DOMAIN dbo.datetime AS timestamp(3);

-- GETDATE(): local time, without time zone.
CREATE FUNCTION dbo.getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT localtimestamp';

-- ISNULL(a, b) for any pair of compatible types (timestamp, text, ...).
CREATE FUNCTION dbo.isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE
    AS 'SELECT coalesce($1, $2)';

-- LEN(s): length without trailing blanks.
CREATE FUNCTION dbo.len(text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';

-- String concatenation with +; NULL if either side is NULL, as in SQL Server.
CREATE FUNCTION dbo.tsql_concat(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
CREATE OPERATOR dbo.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = dbo.tsql_concat);
