-- Stand-in for the SQL Server test database of Ambiente 0: its titles table, and the two T-SQL
-- built-ins that the test query calls.
DROP TABLE IF EXISTS titles;
CREATE TABLE titles (title_id varchar(6), royalty int);
INSERT INTO titles VALUES ('BU1032', 10), ('MC3026', NULL), ('PS2091', 12);
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement AS 'SELECT coalesce($1, $2)' LANGUAGE sql;
CREATE OR REPLACE FUNCTION len(text) RETURNS int AS 'SELECT length(rtrim($1))' LANGUAGE sql;
