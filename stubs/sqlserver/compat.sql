-- Stand-in for SQL Server's dialect: PostgreSQL objects for the SQL Server built-ins the code calls (load into every database before the schema).
--
-- Loading, for each database (main and ERP), as a superuser:
--   psql -v ON_ERROR_STOP=1 -d DB -f stubs/sqlserver/compat.sql
--   psql -v ON_ERROR_STOP=1 -d DB -f db/<schema files>
--   python3 stubs/sqlserver/names.py db/<schema files> | psql -v ON_ERROR_STOP=1 -d DB
-- The schema names the column the code calls ctid "ctid_" (ctid is a system column in PostgreSQL); the provider
-- rewrites the name in the SQL and reports the column back as ctid.
--
-- Stored procedure convention (the provider SqlServerStandIn calls them so; db/ writes its procedures to it):
--   * A CommandType.StoredProcedure call of sp_X runs the function sp_x (lower case):
--       select * from sp_x("a" => @a, "b" => @b, ...)
--   * Input parameters are function parameters named as the SqlParameter name without '@', in lower case,
--     passed by name, so their order does not matter.
--   * Output and InputOutput parameters are INOUT parameters (passed by name too, NULL for Output); their
--     values come back into the SqlParameter, converted to its type.
--   * A ReturnValue parameter is filled from an OUT parameter named return_value (0 when there is none or it is NULL).
--   * Result sets are OUT parameters of type refcursor, fetched in declaration order (FETCH ALL) inside the same
--     transaction and handed back as the reader's result sets (DataAdapter.Fill gives Tables[0..n]).
--   * Parameter types: strings are sent untyped (the server types them from the context), SqlDbType.Int as integer,
--     Bit as smallint, DateTime as timestamp, Decimal as numeric.

set client_min_messages = warning;

-- Functions
create or replace function getdate() returns timestamp language sql stable as $$ select statement_timestamp()::timestamp $$;
create or replace function isnull(anycompatible, anycompatible) returns anycompatible language sql immutable as $$ select coalesce($1, $2) $$;
create or replace function charindex(text, text, integer default 1) returns integer language sql immutable as
$$ select case when $3 <= 1 then strpos($2, $1) else coalesce(nullif(strpos(substr($2, $3), $1), 0) + $3 - 1, 0) end $$;
create or replace function newid() returns uuid language sql volatile as $$ select gen_random_uuid() $$;

-- datediff counts the unit boundaries crossed between a and b, as SQL Server does.
create or replace function datediff(unit text, a timestamp, b timestamp) returns integer language sql immutable as $$
select (case lower(unit)
  when 'm' then (extract(year from b) * 12 + extract(month from b)) - (extract(year from a) * 12 + extract(month from a))
  when 'minute' then extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60
  when 's' then extract(epoch from date_trunc('second', b) - date_trunc('second', a))
  else b::date - a::date -- d, day
end)::integer $$;

-- String + string concatenates (NULL if either side is NULL, as in SQL Server).
create or replace function sqlsrv_concat(text, text) returns text language sql immutable as $$ select $1 || $2 $$;
-- LIKE on an int column (e.g. OrderState like '%3%'): SQL Server converts the number to text.
create or replace function sqlsrv_like(integer, text) returns boolean language sql immutable as $$ select $1::text like $2 $$;
create or replace function sqlsrv_like(smallint, text) returns boolean language sql immutable as $$ select $1::text like $2 $$;
create or replace function sqlsrv_notlike(integer, text) returns boolean language sql immutable as $$ select $1::text not like $2 $$;
create or replace function sqlsrv_notlike(smallint, text) returns boolean language sql immutable as $$ select $1::text not like $2 $$;
-- "bit" columns are smallint: booleans go into them on assignment and compare with them.
create or replace function sqlsrv_bool_smallint(boolean) returns smallint language sql immutable as $$ select $1::int::smallint $$;
create or replace function sqlsrv_eq(smallint, boolean) returns boolean language sql immutable as $$ select $1 = $2::int $$;
create or replace function sqlsrv_ne(smallint, boolean) returns boolean language sql immutable as $$ select $1 <> $2::int $$;
do $$
declare o text[];
begin
  foreach o slice 1 in array array[['+', 'text', 'text', 'sqlsrv_concat'], ['~~', 'integer', 'text', 'sqlsrv_like'],
      ['~~', 'smallint', 'text', 'sqlsrv_like'], ['!~~', 'integer', 'text', 'sqlsrv_notlike'], ['!~~', 'smallint', 'text', 'sqlsrv_notlike'],
      ['=', 'smallint', 'boolean', 'sqlsrv_eq'], ['<>', 'smallint', 'boolean', 'sqlsrv_ne']] loop
    if not exists (select 1 from pg_operator where oprname = o[1] and oprleft = o[2]::regtype and oprright = o[3]::regtype) then
      execute format('create operator %s (leftarg = %s, rightarg = %s, function = %s)', o[1], o[2], o[3], o[4]);
    end if;
  end loop;
  if not exists (select 1 from pg_cast where castsource = 'boolean'::regtype and casttarget = 'smallint'::regtype) then
    create cast (boolean as smallint) with function sqlsrv_bool_smallint(boolean) as assignment;
  end if;
end $$;

-- Case map for result column names (filled by names.py from the schema).
create table if not exists stand_in_names (lname text primary key, name text not null);
