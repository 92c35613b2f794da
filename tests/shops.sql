-- Test data that ./run.sh test loads before the site starts: the site reads the authorised shops (CE_ErpShop with a
-- taobao_user_id) once and keeps them, so the shop its printing and memo calls use must be in place first.
insert into CE_ErpShop(ShopName,AppSecret,taobao_user_id) values('测试店','sess-test','1');
