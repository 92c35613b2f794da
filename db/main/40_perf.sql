-- designer performance (sync.2.cs, sync.3.cs): the past days' view over the daily snapshot, and today's gather procedure

-- One row per snapshot (designer, day) that new_Designer_Rate wrote. The snapshot does not keep WaitDesign, Designing and
-- DesignFinish: they are counted from the designer's cells that entered design that day, as the snapshot query counts them.
create view view_ErpDesignerFinishRate as
select s.ID, s.did, s.name as Name, s.orgid as OrgId, s.ctime as CTime, cast(coalesce(nullif(s.Amount, ''), '0') as numeric(18,2)) as Amount,
  s.AllOrder, s.FinalizationRate, s.onFinalizationRate, s.refund, s.onRefund, c.WaitDesign, c.Designing, c.DesignFinish
from Ce_ErpDesignerFinishRateNew s cross join lateral (
  select count(case when a.OrderState = 3 then 1 end)::int as WaitDesign, count(case when a.OrderState = 4 then 1 end)::int as Designing,
    count(case when a.OrderState >= 5 then 1 end)::int as DesignFinish
  from CE_ErpTradeCell a where a.DesignUserId = s.did and a.IsSample <> 2 and a.WaitDesignTime::date = s.ctime::date) c;

-- sp_getdesigngather_norefund: the org's designers (state 0; one designer when username is given) over the days sDisDate..eDisDate,
-- figures as the snapshot query counts them (cells by the day they entered design; isSample -1 = every kind but the price-difference
-- cells, IsSample 2); res = "name,Amount,AllOrder,WaitDesign,Designing,DesignFinish|…", the highest amount first.
create or replace function sp_getdesigngather_norefund(orgid integer, sdisdate timestamp, edisdate timestamp, issample integer,
    username text, inout res text) language plpgsql as $$
#variable_conflict use_variable
begin
  select string_agg(concat_ws(',', g.Name, g.Amount, g.AllOrder, g.WaitDesign, g.Designing, g.DesignFinish), '|' order by g.Amount desc, g.Name) into res
  from (select b.Name, sum(case when x.d then a.payment else 0 end) as Amount,
      count(case when x.d and a.ctid_ not like 'C%' and a.ctid_ not like 'S%' then 1 end) as AllOrder,
      count(case when x.d and a.OrderState = 3 then 1 end) as WaitDesign, count(case when x.d and a.OrderState = 4 then 1 end) as Designing,
      count(case when x.d and a.OrderState >= 5 then 1 end) as DesignFinish
    from CE_ErpTradeCell a join view_ErpUser b on b.ID = a.DesignUserId
      cross join lateral (select a.WaitDesignTime::date between sdisdate::date and edisdate::date as d) x
    where b.State = 0 and b.OrgID = orgid and (coalesce(username, '') = '' or b.Name = username)
      and (a.IsSample = issample or (issample = -1 and a.IsSample <> 2))
    group by a.DesignUserId, b.Name) g;
  res := coalesce(res, '');
end $$;
