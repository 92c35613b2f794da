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
create or replace function len(text) returns integer language sql immutable as $$ select length(rtrim($1)) $$;
create or replace function charindex(text, text, integer default 1) returns integer language sql immutable as
$$ select case when $3 <= 1 then strpos($2, $1) else coalesce(nullif(strpos(substr($2, $3), $1), 0) + $3 - 1, 0) end $$;
create or replace function newid() returns uuid language sql volatile as $$ select gen_random_uuid() $$;

-- datediff counts the unit boundaries crossed between a and b, as SQL Server does.
create or replace function datediff(unit text, a timestamp, b timestamp) returns integer language sql immutable as $$
select (case lower(unit)
  when 'year' then extract(year from b) - extract(year from a)
  when 'yy' then extract(year from b) - extract(year from a)
  when 'yyyy' then extract(year from b) - extract(year from a)
  when 'quarter' then (extract(year from b) * 4 + extract(quarter from b)) - (extract(year from a) * 4 + extract(quarter from a))
  when 'qq' then (extract(year from b) * 4 + extract(quarter from b)) - (extract(year from a) * 4 + extract(quarter from a))
  when 'q' then (extract(year from b) * 4 + extract(quarter from b)) - (extract(year from a) * 4 + extract(quarter from a))
  when 'month' then (extract(year from b) * 12 + extract(month from b)) - (extract(year from a) * 12 + extract(month from a))
  when 'mm' then (extract(year from b) * 12 + extract(month from b)) - (extract(year from a) * 12 + extract(month from a))
  when 'm' then (extract(year from b) * 12 + extract(month from b)) - (extract(year from a) * 12 + extract(month from a))
  when 'week' then ((b::date - extract(dow from b)::int) - (a::date - extract(dow from a)::int)) / 7
  when 'wk' then ((b::date - extract(dow from b)::int) - (a::date - extract(dow from a)::int)) / 7
  when 'ww' then ((b::date - extract(dow from b)::int) - (a::date - extract(dow from a)::int)) / 7
  when 'hour' then extract(epoch from date_trunc('hour', b) - date_trunc('hour', a)) / 3600
  when 'hh' then extract(epoch from date_trunc('hour', b) - date_trunc('hour', a)) / 3600
  when 'minute' then extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60
  when 'mi' then extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60
  when 'n' then extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60
  when 'second' then extract(epoch from date_trunc('second', b) - date_trunc('second', a))
  when 'ss' then extract(epoch from date_trunc('second', b) - date_trunc('second', a))
  when 's' then extract(epoch from date_trunc('second', b) - date_trunc('second', a))
  when 'millisecond' then extract(epoch from date_trunc('milliseconds', b) - date_trunc('milliseconds', a)) * 1000
  when 'ms' then extract(epoch from date_trunc('milliseconds', b) - date_trunc('milliseconds', a)) * 1000
  else b::date - a::date -- day, dd, d, dayofyear, dy, y
end)::integer $$;

create or replace function dateadd(unit text, n double precision, d timestamp) returns timestamp language sql immutable as $$
select d + trunc(n) * (case lower(unit)
  when 'year' then interval '1 year' when 'yy' then interval '1 year' when 'yyyy' then interval '1 year'
  when 'quarter' then interval '3 months' when 'qq' then interval '3 months' when 'q' then interval '3 months'
  when 'month' then interval '1 month' when 'mm' then interval '1 month' when 'm' then interval '1 month'
  when 'week' then interval '7 days' when 'wk' then interval '7 days' when 'ww' then interval '7 days'
  when 'hour' then interval '1 hour' when 'hh' then interval '1 hour'
  when 'minute' then interval '1 minute' when 'mi' then interval '1 minute' when 'n' then interval '1 minute'
  when 'second' then interval '1 second' when 'ss' then interval '1 second' when 's' then interval '1 second'
  when 'millisecond' then interval '1 millisecond' when 'ms' then interval '1 millisecond'
  else interval '1 day' end) $$;

-- CONVERT(type, date, style): the provider turns it into CAST(sqlsrv_style(date, style) AS type).
create or replace function sqlsrv_style(d timestamp, style integer) returns text language sql immutable as $$
select to_char(d, case style
  when 120 then 'YYYY-MM-DD HH24:MI:SS' when 20 then 'YYYY-MM-DD HH24:MI:SS'
  when 121 then 'YYYY-MM-DD HH24:MI:SS.MS' when 21 then 'YYYY-MM-DD HH24:MI:SS.MS' when 126 then 'YYYY-MM-DD"T"HH24:MI:SS.MS'
  when 23 then 'YYYY-MM-DD' when 112 then 'YYYYMMDD' when 111 then 'YYYY/MM/DD' when 102 then 'YYYY.MM.DD'
  when 101 then 'MM/DD/YYYY' when 108 then 'HH24:MI:SS' when 8 then 'HH24:MI:SS' when 114 then 'HH24:MI:SS:MS'
  else 'Mon DD YYYY HH12:MIAM' end) $$;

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

-- sp_PageView: one page (pageindex from 1) of "select fields from tablename where where order by orderby";
-- return_value = the number of rows that match where. The provider rewrites the T-SQL in the text parameters.
create or replace function sp_pageview(tablename text, fields text, orderby text, "where" text, pagesize integer, pageindex integer,
    out return_value integer, out rs refcursor) language plpgsql as $$
declare w text := case when coalesce(btrim("where"), '') = '' then '' else ' where ' || "where" end;
begin
  execute 'select count(*) from ' || tablename || w into return_value;
  open rs for execute 'select ' || coalesce(nullif(btrim(fields), ''), '*') || ' from ' || tablename || w
    || coalesce(' order by ' || nullif(btrim(orderby), ''), '')
    || coalesce(' limit ' || pagesize || ' offset ' || greatest(coalesce(pageindex, 1) - 1, 0) * pagesize, '');
end $$;
