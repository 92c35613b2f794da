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
