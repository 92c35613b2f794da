/*
 * Turns order push messages into the ERP trade tables. Each entry point parses a JSON string,
 * upserts a CeErpTrade row and its CeErpTradeOrder line items, and then creates a CeErpTradeCell
 * production record. Failures are logged or rethrown depending on the method. The seller memo
 * drives most of the work: createCellOrder reads it and hands each comma-separated part to a
 * builder such as createLogoCell, createHebaoCell or createNotHeBaoCell. Each builder derives the
 * cell key, product, price, customer user, memo text and dispatch state, then creates or updates
 * the cell. Callers save the trade before building lines and cells, and createCellOrder runs last
 * because it reads back the existing cells for the tid; the only static state is the fixed
 * postcodes skip list.
 */
using BizCom;
using Castle.ActiveRecord;
using SiteCore.Handler;
using SiteCore.taoObj;
using SiteCore.taoObj.work_core_vo;
using SiteCore.taobao;
using SQLData;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Utils.Serialization;

namespace SiteCore
{
    /// <summary>
    /// Holds only static members. Apart from the postcodes list, each method works on its arguments
    /// and on database rows. It reads and writes through entity classes such as CeErpTrade and
    /// CeErpTradeCell and through SQL text whose quoted values pass through SqlSafe.
    /// </summary>
    public class tmcHelper
    {
        #region 基础方法

        /// <summary>
        /// posCode values whose pushes Api_TmcTradeMsg drops before writing anything; the test is
        /// an exact, case-sensitive List.IndexOf match.
        /// </summary>
        private static List<string> postcodes = new List<string> { "yujia", "taolai" };
        public static int RemoveEmptyEntries
        {
            get;
            private set;
        }
        /// <summary>
        /// 转成没有bom的utf8
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static string GetUTF8String(byte[] buffer)
        {
            // A null buffer gives null rather than an empty string, so callers that go on to use
            // the result must handle null.
            if (buffer == null)
                return null;

            // The BOM check runs only for buffers longer than three bytes. A buffer that is
            // exactly the three BOM bytes falls through to Encoding.UTF8.GetString, which does not
            // strip a preamble and returns a single U+FEFF character.
            if (buffer.Length > 3)
            {
                byte[] bomBuffer = new byte[] { 0xef, 0xbb, 0xbf };
                if (buffer[0] == bomBuffer[0]
                    && buffer[1] == bomBuffer[1]
                    && buffer[2] == bomBuffer[2])
                {
                    // Skips the three BOM bytes and decodes the rest: EF BB BF 41 42 gives "AB".
                    // Callers here pass Encoding.UTF8.GetBytes(text), which writes no BOM itself,
                    // so the round trip only removes a leading U+FEFF that was already inside the
                    // text.
                    return new UTF8Encoding(false).GetString(buffer, 3, buffer.Length - 3);
                }
            }
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// 拼接SQL前转义单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlSafe(object value)
        {
            // Null becomes an empty string, so a missing value produces '' in the SQL rather than
            // the word null.
            if (value == null)
                return "";
            // Doubling each single quote keeps the value inside the quotes the caller wraps around
            // it, so O'Neil becomes O''Neil. No other character is changed.
            return value.ToString().Replace("'", "''");
        }

        #endregion

        #region 记录推送新格式信息（删除交易，交易支付，修改备注）

        /// <summary>
        /// 关闭交易（TMC:退款多了6分钱后可能会关交易）
        /// </summary>
        /// <param name="content"></param>
        public static void erp_CloseTrade(string content)
        {
            // JSON.ToDictionary gives the raw fields of the push. Indexing res["status"],
            // res["tid"] and res["oid"] throws KeyNotFoundException when the push lacks one of
            // them, so a malformed message fails before any SQL runs.
            Dictionary<string, object> res = Utils.Serialization.JSON.ToDictionary(content);
            string status = res["status"].ToString();
            // Only this one closing status writes anything; every other status leaves the tables
            // untouched.
            if (status == "TRADE_CLOSED_BY_TAOBAO")
            {
                var sqlsb = new StringBuilder();
                // Three updates are batched into one command. They set the trade status, the
                // OrderState of every cell sharing the tid (split cells included, since they keep
                // the parent tid in that column), and the status of the single line identified by
                // oid.
                sqlsb.AppendFormat("update CE_ErpTrade set status='{0}' where tid='{1}';", status, SqlSafe(res["tid"]));
                sqlsb.AppendFormat("update CE_ErpTradeCell set OrderState={1} where tid='{0}' ;", SqlSafe(res["tid"]), (int)OrderState.CloseOrder);
                sqlsb.AppendFormat("update CE_ErpTradeOrder set status='{0}' where tid='{1}' and oid='{2}' ;", status, SqlSafe(res["tid"]), SqlSafe(res["oid"]));
                CeErpTradeRefund.ExecuteNonQuery(sqlsb.ToString());
            }
        }
        /// <summary>
        /// 交易买家支付（TMC推送的）
        /// </summary>
        /// <param name="content"></param>
        public static void erp_TradeBuyerPay(string content)
        {
            // Fetches the full trade and feeds it to createNewOrder. ShopKeyDics is indexed
            // directly, so a seller_nick missing from it throws KeyNotFoundException and nothing
            // is fetched.
            Dictionary<string, object> res = Utils.Serialization.JSON.ToDictionary(content);
            string tid = res["tid"].ToString();
            string shop = res["seller_nick"].ToString();
            string appkey = taobaoHelper.ShopKeyDics[shop];
            // return_res is the raw response text; createNewOrder returns at once if it is empty.
            string return_res = taobaoHelper.TradeFullinfoGet(appkey, tid);
            createNewOrder(return_res);
        }

        /// <summary>
        /// 下单
        /// </summary>
        /// <param name="res"></param>
        public static void createNewOrder(string res)
        {
            // obj stays null when deserialization throws. The exception is logged together with
            // the input text, and processing continues to the null check below instead of
            // propagating.
            Trade_fullinfo_get_response_Obj obj = null;
            if (res == "")
                return;
            try
            {
                // The UTF-8 round trip removes a leading U+FEFF character, so the parser sees text
                // that starts with the JSON itself.
                res = tmcHelper.GetUTF8String(Encoding.UTF8.GetBytes(res));
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Trade_fullinfo_get_response_Obj>(res);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, res + "|" + ex.Message);
            }
            if (obj == null)
            {
                Console.WriteLine("Trade_fullinfo_get_response_Obj isNull");
            }
            else
            {
                // Obj is the trade and Order its line collection. Both are reached through
                // trade_fullinfo_get_response without null checks, so a response lacking that
                // wrapper throws a NullReferenceException that is not caught here.
                Trade_fullinfo_get_response_Obj.Trade Obj = obj.trade_fullinfo_get_response.trade;
                Trade_fullinfo_get_response_Obj.Orders Order = obj.trade_fullinfo_get_response.trade.orders;
                StringBuilder sqlsb = new StringBuilder();
                // 已经存在该交易，不再处理
                CeErpTrade erptrade = CeErpTrade.Get(Obj.tid);
                // An existing trade row ends the method before anything is written. Repeated
                // pushes for the same tid therefore add no duplicate lines, cells or customer
                // counts.
                if (erptrade != null)
                {
                    // 之前有，不再继续处理，返回
                    return;
                }
                // 转换实体
                CeErpTrade trade = new CeErpTrade();
                trade.tid = Obj.tid;
                trade.num = (double)Obj.num;
                trade.status = Obj.status;
                trade.type = Obj.type;
                trade.price = Convert.ToDouble(Obj.price);
                trade.discount_fee = Convert.ToDouble(Obj.discount_fee);
                trade.total_fee = Convert.ToDouble(Obj.total_fee);
                trade.created = Obj.created;
                // An unset DateTime compares equal to the text of DateTime.MinValue in the format
                // shown. In that case the entity field keeps its own default instead of receiving
                // year 1.
                if (Obj.pay_time.ToString() != "0001/1/1 0:00:00")
                {
                    trade.pay_time = Obj.pay_time;
                }
                if (Obj.modified.ToString() != "0001/1/1 0:00:00")
                {
                    trade.modified = Obj.modified;
                }
                if (Obj.end_time.ToString() != "0001/1/1 0:00:00")
                {
                    trade.end_time = Obj.end_time;
                }
                trade.buyer_nick = Obj.buyer_nick;//客户name
                trade.adjust_fee = Convert.ToDouble(Obj.adjust_fee);
                trade.seller_nick = Obj.seller_nick;
                trade.payment = Convert.ToDouble(Obj.payment);

                trade.receiver_name = Obj.receiver_name;//收货地址name
                trade.receiver_state = Obj.receiver_state;
                trade.receiver_city = Obj.receiver_city;
                // GetNoNullValue_string turns null into "" and replaces line breaks and '*', so
                // these optional address and phone fields are never stored as null.
                trade.receiver_town = tmcHelper.GetNoNullValue_string(Obj.receiver_town);
                trade.receiver_district = tmcHelper.GetNoNullValue_string(Obj.receiver_district);
                trade.receiver_address = Obj.receiver_address;
                trade.receiver_mobile = tmcHelper.GetNoNullValue_string(Obj.receiver_mobile);
                trade.receiver_phone = tmcHelper.GetNoNullValue_string(Obj.receiver_phone);

                if (Obj.consign_time.ToString() != "0001/1/1 0:00:00")
                {
                    trade.consign_time = Obj.consign_time;
                }
                if (Obj.delivery_time.ToString() != "0001/1/1 0:00:00")
                {
                    trade.delivery_time = Obj.delivery_time;
                }

                trade.buyer_message = tmcHelper.GetNoNullValue_string(Obj.buyer_message);//买家备注
                trade.buyer_memo = tmcHelper.GetNoNullValue_string(Obj.buyer_memo);//买家备注
                trade.seller_memo = tmcHelper.GetNoNullValue_string(Obj.seller_memo);//卖家备注
                // The trade row is created first; the line items and the cell below refer to it
                // through the same tid.
                trade.Create();
                //查询是否是备注信息里有退单信息
                CeErpSpecialRefund obj_not_notify = new CeErpSpecialRefund();
                // A stored CeErpSpecialRefund row for this tid has its refxml passed to
                // refundTmcHelper.Api_TmcRefundMsg now that the trade exists. It is then flagged
                // whethernotify = 1 and saved.
                obj_not_notify = CeErpSpecialRefund.GetByTid((Obj.tid));
                if (obj_not_notify != null)
                {
                    refundTmcHelper.Api_TmcRefundMsg(obj_not_notify.refxml);
                    obj_not_notify.whethernotify = 1;
                    obj_not_notify.Update();
                }
                bool isXianHuo = false;//是否现货
                // Collects the names of in-stock lines. Example: tid 123 with sku names "现货A" and
                // "现货B" and seller S ends as "(123)现货-现货A现货B-S" after the suffix below. With no
                // matching line the text is never used.
                string seller_memo = "(" + trade.tid + ")现货-";
                foreach (Trade_fullinfo_get_response_Obj.Order or in Order.order)
                {
                    CeErpTradeOrder tradeOrder = new CeErpTradeOrder();
                    tradeOrder.tid = trade.tid;
                    tradeOrder.oid = or.oid;
                    tradeOrder.buyer_nick = trade.buyer_nick;
                    tradeOrder.refund_status = or.refund_status;
                    tradeOrder.status = or.status;
                    tradeOrder.title = or.title;
                    tradeOrder.price = Convert.ToDouble(or.price);
                    tradeOrder.pic_path = or.pic_path;
                    tradeOrder.num = Convert.ToDouble(or.num.ToString());
                    tradeOrder.payment = Convert.ToDouble(or.payment);
                    tradeOrder.adjust_fee = Convert.ToDouble(or.adjust_fee);
                    // A line counts as 现货 only if it has a sku_id and its sku_properties_name
                    // contains that word. Only such lines get the sku fields copied; other lines
                    // are saved without them.
                    if (or.sku_id != null && or.sku_properties_name != null && or.sku_properties_name.IndexOf("现货") != -1)
                    {
                        tradeOrder.sku_properties_name = or.sku_properties_name;
                        tradeOrder.sku_id = or.sku_id;
                        isXianHuo = true;
                        seller_memo += tradeOrder.sku_properties_name;
                    }
                    tradeOrder.Create();
                }
                // The trailing "-" and the seller nick are appended only when at least one line
                // matched.
                if (isXianHuo)
                {
                    seller_memo += "-";
                    seller_memo += trade.seller_nick;
                }
                CeErpTradeCell tradeCell = null;
                // A cell keyed by the tid is created only if none exists. Ordinary trades get a
                // cell with default state, while in-stock ones start in WaitPlaceOrder with the
                // built memo.
                tradeCell = CeErpTradeCell.GetByCtid(Obj.tid);
                if(tradeCell == null)
                {
                    try
                    {
                        tradeCell = new CeErpTradeCell();
                        tradeCell.ctid = Obj.tid;
                        tradeCell.tid = Obj.tid;
                        tradeCell.payment = Convert.ToDouble(Obj.payment);
                        if (isXianHuo)
                        {
                            tradeCell.OrderState = (int)OrderState.WaitPlaceOrder;
                            tradeCell.seller_memo = seller_memo;
                        }
                        tradeCell.Create();
                    }
                    catch (Exception ex)
                    {
                        // Cell creation errors are logged and swallowed, so operateCustomer still
                        // runs for the trade.
                        XLog.SaveLog(0, ex.Message);
                    }
                }
                // Customer statistics change once per new trade, because the duplicate check above
                // returns before this point for known tids.
                operateCustomer(Obj);
            }
        }

        /// <summary>
        /// 操作淘宝用户信息（新订单生成）
        /// </summary>
        /// <param name="Obj"></param>
        public static void operateCustomer(Trade_fullinfo_get_response_Obj.Trade Obj)
        {
            // Keyed by buyer_nick alone, so the same nick in different shops shares one record
            // here, unlike isOldAndInsertCustomerInfo which keys by nick and shop.
            CeErpCustomer customer = null;
            customer = CeErpCustomer.GetByNick(Obj.buyer_nick);
            if (customer != null)
            {
                // The address is the plain concatenation of state, city and street address with no
                // separator.
                customer.address = Obj.receiver_state + Obj.receiver_city + Obj.receiver_address;
                customer.phone = Obj.receiver_mobile;
                // buy_day is the whole-day gap from the previous purchase: a pay_time 10 days 5
                // hours after lastbuy_time gives 10. lastbuy_time.Value throws
                // InvalidOperationException if the stored time is null.
                TimeSpan sp = Obj.pay_time.Subtract(customer.lastbuy_time.Value);
                customer.buy_day = sp.Days;
                // Totals accumulate: the payment is added and the count incremented. lastbuy_time
                // then moves to this pay_time so the next gap is measured from here.
                customer.total_fee = customer.total_fee + Convert.ToDouble(Obj.payment);
                customer.buy_count = customer.buy_count + 1;
                customer.lastbuy_time = Obj.pay_time;
                customer.Update();
            }
            else
            {
                try
                {
                    // First purchase: buy_day 0, buy_count 1 and total_fee equal to this payment.
                    // A creation failure is logged and the method returns normally.
                    customer = new CeErpCustomer();
                    customer.buyer_nick = Obj.buyer_nick;
                    customer.address = Obj.receiver_state + Obj.receiver_city + Obj.receiver_address;
                    customer.phone = Obj.receiver_mobile;
                    customer.buy_day = 0;
                    customer.buy_count = 1;
                    customer.lastbuy_time = Obj.pay_time;
                    customer.total_fee = Convert.ToDouble(Obj.payment);
                    customer.Create();
                }
                catch (Exception ex)
                {
                    XLog.SaveLog(0, ex.Message);
                }
            }
        }

        /// <summary>
        /// 去除\n\r，* 并判空
        /// </summary>
        /// <returns></returns>
        public static string GetNoNullValue_string(string value)
        {
            // Example: "a*b\r\n" becomes "axb  ", with each line-break character turned into its
            // own space; null becomes "".
            if (value == null)
            {
                return "";
            }
            value = value.Replace("\n", " ");
            value = value.Replace("\r", " ");
            // Because '*' becomes 'x', a memo cleaned here can no longer hit the '*' early return
            // in createCellOrder.
            value = value.Replace("*", "x");
            return value;
        }

        /// <summary>
        /// 判空，是空转成"",否则就原样返回，结果做ToString
        /// </summary>
        /// <returns></returns>
        public static string GetNull_tostring(object value)
        {
            // Used where a value may be null but must be stored as text: null gives "", anything
            // else its ToString().
            if (value == null)
            {
                return "";
            }
            return value.ToString();
        }

        /// <summary>
        /// 交易备注更改（TMC推送来的）
        /// </summary>
        /// <param name="content"></param>
        public static void erp_TradeMemoModified(string content)
        {
            // Returns without action if the push has no seller_memo key. tid and buyer_nick are
            // then read by direct indexing and throw if absent.
            Dictionary<string, object> res = Utils.Serialization.JSON.ToDictionary(content);
            if (!res.ContainsKey("seller_memo"))
                return;
            string tid = res["tid"].ToString();
            string smemo = res["seller_memo"].ToString();
            string buyer = res["buyer_nick"].ToString();
            // Only memos of trades already stored are processed. The memo reaches createCellOrder
            // uncleaned, so line breaks are normalized there but a '*' is kept.
            CeErpTrade father = CeErpTrade.Get(tid);
            if (father == null)
                return;
            // isJump keeps its default of false, so existing cells past their progress thresholds
            // block a rebuild.
            createCellOrder(father, tid, smemo, buyer);
        }

        /// <summary>
        /// 交易成功（无论物流还是卡密）（TMC推送来的）
        /// </summary>
        /// <param name="content"></param>
        public static void erp_TradeSuccess(string content)
        {
            Dictionary<string, object> res = Utils.Serialization.JSON.ToDictionary(content);
            string status = res["status"].ToString();
            var sqlsb = new StringBuilder();
            // Marks the trade and the oid line as TRADE_FINISHED whatever status the push carried,
            // and moves every cell of the tid to TradeComplete. The cell update targets
            // view_ErpTradeCell, so it depends on that view accepting updates.
            sqlsb.AppendFormat("update CE_ErpTrade set status='{0}' where tid='{1}';", "TRADE_FINISHED", SqlSafe(res["tid"]));
            sqlsb.AppendFormat("update view_ErpTradeCell set OrderState={1} where tid='{0}';", SqlSafe(res["tid"]), (int)OrderState.TradeComplete);
            sqlsb.AppendFormat("update CE_ErpTradeOrder set status='{0}' where tid='{1}' and oid='{2}' ;", "TRADE_FINISHED", SqlSafe(res["tid"]), SqlSafe(res["oid"]));
            CeErpTradeCell.ExecuteNonQuery(sqlsb.ToString());
        }

        /// <summary>
        /// 卖家已经发货（TMC推送来的）
        /// </summary>
        /// <param name="content"></param>
        public static void erp_TradeSellerShip(string content)
        {
            Dictionary<string, object> res = Utils.Serialization.JSON.ToDictionary(content);
            string status = res["status"].ToString();
            var sqlsb = new StringBuilder();
            // Ship events set the trade and all of its lines to WAIT_BUYER_CONFIRM_GOODS. Unlike
            // the finish and refund handlers, no oid filter is applied and no cell is touched.
            sqlsb.AppendFormat("update CE_ErpTrade set status='{0}' where tid='{1}' ;", "WAIT_BUYER_CONFIRM_GOODS", SqlSafe(res["tid"]));
            sqlsb.AppendFormat("update CE_ErpTradeOrder set status='{0}' where tid='{1}' ;", "WAIT_BUYER_CONFIRM_GOODS", SqlSafe(res["tid"]));
            CeErpTradeCell.ExecuteNonQuery(sqlsb.ToString());
        }

        /// <summary>
        /// 退款已确认（TMC推送来的）
        /// </summary>
        /// <param name="content"></param>
        public static void erp_TradePartlyRefund(string content)
        {
            Dictionary<string, object> res = Utils.Serialization.JSON.ToDictionary(content);
            string status = res["status"].ToString();
            var sqlsb = new StringBuilder();
            // Confirmed refunds close the trade and the oid line, and set every cell of the tid to
            // CloseOrder with IsRefund = 1. The OrderState value is written quoted, leaving the
            // conversion to the database.
            sqlsb.AppendFormat("update CE_ErpTrade set status='{0}'where tid='{1}' ;", "TRADE_CLOSED", SqlSafe(res["tid"]));
            sqlsb.AppendFormat("update CE_ErpTradeOrder set status='{0}' where tid='{1}' and oid='{2}';", "TRADE_CLOSED", SqlSafe(res["tid"]), SqlSafe(res["oid"]));
            sqlsb.AppendFormat("update CE_ErpTradeCell set OrderState='{0}',IsRefund={1} where tid='{2}';", (int)OrderState.CloseOrder, 1, SqlSafe(res["tid"]));
            CeErpTradeCell.ExecuteNonQuery(sqlsb.ToString());
            // Logged against the tid with user 0. A failed batch throws before this point, so no
            // log is written for it.
            LogHelper.addLog(res["tid"].ToString(), 0, "客户申请退款，已确认", (int)OrderState.CloseOrder);
        }

        #endregion

        #region 记录推送新格式的交易推送信息（TMC记录退款信息相关，说退款；和交易相关，说下单）

        public static void Api_TmcTradeMsg(string res)
        {
            Api_tmc_trade_info_Obj obj = null;
            // Main push handler. Empty input returns at once; parse errors are logged with the tag
            // "|1|" and end in the null branch rather than an exception.
            if (res == "")
                return;
            try
            {
                res = GetUTF8String(Encoding.UTF8.GetBytes(res));
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Api_tmc_trade_info_Obj>(res);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, res + "|1|" + ex.Message);
            }
            if (obj == null)
            {
                Console.WriteLine("Api_tmc_trade_info_Obj isNull");
                XLog.SaveLog(0, "Api_tmc_trade_info_Obj isNull");
            }
            else
            {
                // Obj carries one trade with its lines. refOid is used as the trade tid and as the
                // ctid of the unsplit cell.
                Api_tmc_trade_info_Obj.Content Obj = obj.content;
                var lines = Obj.lines;
                //如果订单状态是已删除，这个tb会推送一个，这里主动处理
                if (Obj.status == "DELETED" || Obj.status == "CANCEL" && Obj.refType != "JD" || Obj.status == "UNKNOWN" || Obj.status == "UNPAID" || postcodes.IndexOf(Obj.posCode) > -1)
                {
                    // Reached for DELETED, UNKNOWN and UNPAID, and for CANCEL when refType is
                    // anything but JD, since && binds tighter than ||. Also reached when posCode
                    // is in postcodes. Nothing is written for these pushes. A JD cancel passes on
                    // and is stored as CLOSE further down.
                    return;
                }
                bool isFirst = false;
                CeErpTrade trade = null;

                // trade is null on the first push for this id. Fields set inside the isFirst block
                // are written only then, so later pushes never change price, fees, created,
                // pay_time, posCode, seller_nick or payment.
                trade = CeErpTrade.Get(Obj.refOid);
                // Three fixed marker phrases are cut from the memo before it is compared and
                // stored, so a memo that differs only by them counts as unchanged.
                // GetNull_tostring keeps a null memo from throwing here.
                Obj.sellerMemo = GetNull_tostring(Obj.sellerMemo).Replace("默拍-发小礼物", "").Replace("电子稿-发小礼物", "").Replace("客户联系不上-发小礼物", "");
                if (trade == null)
                {
                    isFirst = true;
                    trade = new CeErpTrade();
                    trade.tid = Obj.refOid;
                    trade.type = Obj.refType;
                    trade.price = Convert.ToDouble(Obj.totalPrice);
                    trade.discount_fee = Convert.ToDouble(Obj.discountFee);
                    trade.total_fee = Convert.ToDouble(Obj.totalFee);
                    trade.created = StampToDateTime(Obj.orderTime);
                    if (Obj.payTime != null && Obj.payTime.Length > 0)
                    {
                        trade.pay_time = StampToDateTime(Obj.payTime);
                    }
                    if (Obj.posCode != null)
                        trade.posCode = Obj.posCode;
                    trade.seller_nick = GetNull_tostring(Obj.openSellerNick);
                    if (trade.seller_nick == "")
                    {
                        // With no seller nick in the push, the shop name is looked up by posCode
                        // against CE_ErpShop.AppSecret. It is also written back into Obj for the
                        // rest of this call.
                        trade.seller_nick = getShopNameByECode(trade.posCode);
                        Obj.openSellerNick = trade.seller_nick;
                    }
                    trade.payment = Convert.ToDouble(Obj.payment);
                }
                // An existing buyer_nick is kept and filled from openBuyerNick only when empty.
                // The nickname step below can still overwrite it.
                if (trade.buyer_nick == null || trade.buyer_nick.Length == 0)
                {
                    trade.buyer_nick = GetNull_tostring(Obj.openBuyerNick);
                }
                // Buyer id and receiver fields are refreshed on every push, for new and existing
                // trades alike.
                trade.buyer_id = GetNull_tostring(Obj.openBuyerId);
                trade.receiver_state = Obj.receiverState;
                trade.receiver_city = Obj.receiverCity;
                trade.receiver_town = GetNoNullValue_string(Obj.receiverTown);
                trade.receiver_district = GetNoNullValue_string(Obj.receiverDistrict);

                // A JD CANCEL that passed the filter above is stored as CLOSE; every other status
                // is stored as received.
                if (trade.type == "JD" && Obj.status == "CANCEL")
                    trade.status = "CLOSE";
                else
                    trade.status = Obj.status;
                trade.seller_flag = Obj.flag;
                // Optional timestamps are millisecond strings. Null or empty ones leave the stored
                // value unchanged.
                if (Obj.modifyTime != null && Obj.modifyTime.Length > 0)
                {
                    trade.modified = StampToDateTime(Obj.modifyTime);
                }
                if (Obj.finishTime != null && Obj.finishTime.Length > 0)
                {
                    trade.end_time = StampToDateTime(Obj.finishTime);
                }
                if (Obj.shippingTime != null && Obj.shippingTime.Length > 0)
                {
                    trade.delivery_time = StampToDateTime(Obj.shippingTime);
                }
                trade.buyer_memo = GetNoNullValue_string(Obj.buyerMemo);
                // seller_memo_changed decides at the end whether createCellOrder rebuilds the
                // cells. The incoming memo is cleaned first, so it compares equal to a stored memo
                // that was cleaned the same way when nothing changed.
                bool seller_memo_changed = false;
                Obj.sellerMemo = GetNoNullValue_string(Obj.sellerMemo);
                if (trade.seller_memo != Obj.sellerMemo)
                {
                    seller_memo_changed = true;
                }
                if (trade.seller_memo.Length != Obj.sellerMemo.Length)
                {
                    seller_memo_changed = true;
                }
                trade.seller_memo = Obj.sellerMemo;
                // Nickname extraction applies only to trades with a known seller and a pay_time
                // later than the fixed stamp shown. Within that, only refType TMALL or TB is
                // handled.
                if (trade.seller_nick != "" && trade.pay_time > StampToDateTime("1725120000000"))
                {

                    if (Obj.refType == "TMALL" || Obj.refType == "TB")
                    {
                        // The memo is split on '-' and the element holding the requested nickname
                        // is chosen by keyword. logo/LOGO memos use index 3. 补差, 默拍单 and 礼物 memos
                        // with fewer than six parts use index 1. 寄样 uses 3 and 拿样订单 uses 1.
                        // Anything else uses index 5. A missing position leaves logo empty.
                        string[] sAry = Obj.sellerMemo.Split('-');
                        List<string> ary = new List<string>(sAry);
                        string logo = "";
                        if (trade.seller_memo.IndexOf("logo") != -1 || trade.seller_memo.IndexOf("LOGO") != -1)
                        {
                            if (ary.Count > 3)
                            {
                                logo = ary[3];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("补差") != -1 && ary.Count < 6)// 补差特殊处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("默拍单") != -1 && ary.Count < 6) // 默拍特殊处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("寄样") != -1) // 寄样处理
                        {
                            if (ary.Count > 3)
                            {
                                logo = ary[3];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("拿样订单") != -1) // 拿样订单处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("礼物") != -1 && ary.Count < 6) // 礼物特殊处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else
                        {
                            if (ary.Count > 5)
                            {
                                logo = ary[5];
                            }
                        }
                        Obj.sellerMemo = string.Join("-", ary);
                        // The chosen element and its leading dash are cut from the memo passed on
                        // to the cell builders. The element becomes buyer_nick with '+' turned
                        // into '-', '#' into "logo" and '@' into "LOGO". Example:
                        // "a-b-c-d-e-nick+1-g" has no keyword, so the memo becomes "a-b-c-d-e-g"
                        // and buyer_nick "nick-1". trade.seller_memo keeps the full text.
                        Obj.sellerMemo = Obj.sellerMemo.Replace("-" + logo, string.Empty);
                        trade.buyer_nick = logo.Replace("+", "-").Replace("#", "logo").Replace("@", "LOGO");//后面部分才是顾客要求的昵称
                    }
                }


                // create_time is stamped only on the first save. An existing trade pushed as CLOSE
                // gets consign_time set to now on each such push.
                if (isFirst)
                {
                    trade.create_time = DateTime.Now;
                    trade.Create();
                }
                else
                {
                    if (Obj.status == "CLOSE")
                    {
                        trade.consign_time = DateTime.Now;
                    }
                    trade.Update();
                }
                try
                {
                    // Each terminal status appends one S_BuChaJia row with the target OrderState
                    // for the tid. CLOSE or CANCEL give CloseOrder and also send closeDesign to
                    // the design work core. COMPLETE gives TradeComplete and SHIPPED gives
                    // HavePlaceOrder; any other status inserts nothing.
                    if (Obj.status == "CLOSE" || Obj.status == "CANCEL")
                    {
                        var sql = new StringBuilder();
                        sql.AppendFormat("insert into S_BuChaJia(ctid,orderState,dotype,addtime) values('{1}',{0},'updatestate_close',getdate());", (int)OrderState.CloseOrder, SqlSafe(Obj.refOid));
                        ComBase<CeErpTradeCell>.ExecuteNonQuery(sql.ToString());
                        var apivo = new ApiVo();
                        apivo.actionName = "closeDesign";
                        apivo.orderNumber = Obj.refOid;
                        designHelper.API_WorkCore(apivo);
                        LogHelper.addLog(Obj.refOid, 0, "交易关闭", (int)OrderState.CloseOrder);
                    }
                    else if (Obj.status == "COMPLETE")
                    {
                        var sql = new StringBuilder();
                        sql.AppendFormat("insert into S_BuChaJia(ctid,orderState,dotype,addtime) values('{1}',{0},'updatestate_complete',getdate());", (int)OrderState.TradeComplete, SqlSafe(Obj.refOid));
                        ComBase<CeErpTradeCell>.ExecuteNonQuery(sql.ToString());
                    }
                    else if (Obj.status == "SHIPPED")
                    {
                        var sql = new StringBuilder();
                        sql.AppendFormat("insert into S_BuChaJia(ctid,orderState,dotype,addtime) values('{1}',{0},'updatestate_shipped',getdate());", (int)OrderState.HavePlaceOrder, SqlSafe(Obj.refOid));
                        ComBase<CeErpTradeCell>.ExecuteNonQuery(sql.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Failures here are logged and rethrown. Lines, cells and the memo rebuild are
                    // then skipped for this push, while the trade row saved above stays.
                    XLog.SaveLog(0, res + "shipped：" + ex.Message);
                    throw ex;
                }
                // Accumulators for the in-stock cell. piccountnum sums the quantities of matching
                // lines and seller_memo collects their names. isadd turns false when a new line's
                // SPU was first recorded more than 30 days ago.
                int piccountnum = 0;
                bool isXianHuo = false;//是否现货
                string seller_memo = "(" + trade.tid + ")现货-";
                bool isadd = true;
                //extend处理（不做子订单相关）
                CeErpShop shopicd = CeErpShop.GetShopIdByName(trade.seller_nick);
                int ShopId = 0;
                if (shopicd != null)
                {
                    ShopId = shopicd.ID;
                }
                try
                {
                    foreach (Api_tmc_trade_info_Obj.LinesItem or in lines)
                    {
                        // Lines are keyed by refOlId. oid, tid and buyer_nick are set only when
                        // the line is created; the other fields are refreshed on every push after
                        // the refund comparison below.
                        CeErpTradeOrder tradeOrder = CeErpTradeOrder.GetByOid(or.refOlId);
                        bool isOrderFirst = false;
                        if (tradeOrder == null)
                        {
                            tradeOrder = new CeErpTradeOrder();
                            isOrderFirst = true;
                            tradeOrder.oid = or.refOlId;
                             tradeOrder.tid = trade.tid;
                            tradeOrder.buyer_nick = trade.buyer_nick;
                        }
                        // Refund states are compared against the line's previously stored
                        // refund_status, so this block has to run before that field is overwritten
                        // further down.
                        if (or.refundStatus == "PART_REFUNDED" || or.refundStatus == "REFUNDED" || or.refundStatus == "WAIT_BUYER_RETURN_GOODS")
                        {
                            // The refund record is looked up by trade id, so a trade holds at most
                            // one such record however many lines are refunded. A later refunded
                            // line only updates its status when it differs.
                            CeErpTradeRefund refundObj = CeErpTradeRefund.GetByTid(Obj.refOid);
                            if (refundObj == null)
                            {
                                // New refund record: refund_id and tid are both the trade id, and
                                // payment, refund_fee and total_fee all take the whole trade
                                // payment. After creation the refund tag derived from the status
                                // is written to the cells and the design system is told
                                // "refundEd".
                                refundObj = new CeErpTradeRefund();
                                refundObj.refund_id = Obj.refOid;
                                refundObj.tid = Obj.refOid;
                                refundObj.created = DateTime.Now;
                                if (Obj.modifyTime != null && Obj.modifyTime.Length > 0)
                                {
                                    refundObj.modified = StampToDateTime(Obj.modifyTime);
                                }
                                refundObj.status = or.refundStatus;
                                refundObj.order_status = Obj.status;//order状态
                                refundObj.payment = Obj.payment;
                                refundObj.refund_fee = Obj.payment;
                                refundObj.buyer_nick = GetNull_tostring(Obj.openBuyerNick);
                                refundObj.buyer_id = GetNull_tostring(Obj.openBuyerId);
                                refundObj.seller_nick = trade.seller_nick;
                                refundObj.total_fee = Obj.payment;
                                refundObj.RefundState = 1;
                                refundObj.Create();
                                int tag = commonHelper.getRefundTagByState(or.refundStatus, 0);
                                commonHelper.UpdateRefundOrderState(Obj.refOid, tag);
                                //退款通知
                                designHelper.API_refundOrder(Obj.refOid, "refundEd");
                                LogHelper.addLog(Obj.refOid, 0, "已退款", (int)OrderState.CloseOrder);
                            }
                            else
                            {
                                // An existing record is touched only when the status changed, and
                                // the design system is not notified again in that case.
                                if (refundObj.status != or.refundStatus)
                                {
                                    refundObj.modified = DateTime.Now;
                                    refundObj.status = or.refundStatus;
                                    refundObj.order_status = Obj.status;//order状态
                                    refundObj.Update();
                                    int tag = commonHelper.getRefundTagByState(or.refundStatus, 0);
                                    commonHelper.UpdateRefundOrderState(Obj.refOid, tag);
                                    LogHelper.addLog(Obj.refOid, 0, "更新退款状态", (int)OrderState.CloseOrder);
                                }

                            }
                        }
                        else if (or.refundStatus == "REFUNDING" && tradeOrder.refund_status != or.refundStatus)
                        {
                            commonHelper.UpdateRefundOrderState(Obj.refOid, 1);
                            designHelper.API_refundOrder(Obj.refOid, "refundIng");
                            LogHelper.addLog(Obj.refOid, 0, "申请退款中", (int)OrderState.Init);
                        }
                        else if (or.refundStatus == "NO_REFUND" && tradeOrder.refund_status != or.refundStatus && !isOrderFirst)
                        {
                            // NO_REFUND and REJECT_REFUNDED act only on lines that already
                            // existed, so a first push carrying them does nothing. Both reset the
                            // refund tag to 0; only NO_REFUND notifies the design system.
                            commonHelper.UpdateRefundOrderState(Obj.refOid, 0);
                            designHelper.API_refundOrder(Obj.refOid, "refundCancel");
                            LogHelper.addLog(Obj.refOid, 0, "关闭申请退款", (int)OrderState.Init);
                        }
                        else if (or.refundStatus == "REJECT_REFUNDED" && tradeOrder.refund_status != or.refundStatus && !isOrderFirst)
                        {
                            commonHelper.UpdateRefundOrderState(Obj.refOid, 0);
                            LogHelper.addLog(Obj.refOid, 0, "拒绝退货退款", (int)OrderState.Init);
                        }

                        // From here on the line takes the pushed values; the comparisons above
                        // have already used the old refund_status.
                        tradeOrder.refund_status = or.refundStatus;
                        tradeOrder.status = trade.status;
                        tradeOrder.title = or.title;
                        tradeOrder.price = Convert.ToDouble(or.price);
                        if (or.picUrl != null)
                        tradeOrder.pic_path = or.picUrl;
                        tradeOrder.num = Convert.ToDouble(or.num.ToString());
                        // payment is taken from the unit price, while total_fee holds the line
                        // total.
                        tradeOrder.payment = Convert.ToDouble(or.price);
                        tradeOrder.total_fee = Convert.ToDouble(or.totalFee);

                        // SKU id, spec text and SPU id overwrite stored values only when the push
                        // carries non-empty ones.
                        if (or.refSkuId != null && or.refSkuId != "")
                        {
                            tradeOrder.sku_id = or.refSkuId;
                        }
                        if (or.standards != null && or.standards != "")
                        {
                            tradeOrder.sku_properties_name = or.standards;
                        }
                        if (or.refSpuId != null && or.refSpuId != "")
                        {
                            tradeOrder.spu_id = or.refSpuId;
                        }
                        // A line joins the in-stock group when it has a SKU id and its spec
                        // contains any listed keyword but not "定制". Example: tid T with spec
                        // "现货红色" and quantity 2 adds "现货红色-数量：2；", giving "(T)现货-现货红色-数量：2；" and
                        // piccountnum 2.
                        if (or.refSkuId != null && or.standards != null && (or.standards.IndexOf("现货") != -1 || or.standards.IndexOf("封酒贴") != -1 || or.standards.IndexOf("兔团团") != -1 || or.standards.IndexOf("帆布") != -1 || 
                            or.standards.IndexOf("手拉旗") != -1 || or.standards.IndexOf("kt") != -1 || or.standards.IndexOf("条幅") != -1 || or.standards.IndexOf("#") != -1 )&& or.standards.IndexOf("定制") == -1)
                        {
                            isXianHuo = true;
                            seller_memo += tradeOrder.sku_properties_name;
                            seller_memo = seller_memo + "-数量：" + tradeOrder.num.ToString()+"；";
                            piccountnum += (int)tradeOrder.num;

                            if (isOrderFirst)
                            {
                                // Bag matching runs only for new lines. Every CE_ErpBagShopGoods
                                // row is read, and its name, size and count are tested as
                                // substrings of the spec; later matching rows overwrite earlier
                                // ones. bagRealCount is the parsed count times the quantity, so a
                                // count parsing to 50 on a line of 3 gives 150.
                                string bagSql = "select * from CE_ErpBagShopGoods";
                                DataTable dtBag = ComBase<CeErpTradeCell>.ExecuteDataset(bagSql).Tables[0];
                                if (dtBag.Rows.Count > 0)
                                {
                                    foreach (DataRow dr in dtBag.Rows)
                                    {
                                        string bagName = dr["bname"].ToString();
                                        string bagSize = dr["bsize"].ToString();
                                        string bagCount = dr["bcount"].ToString();
                                        if (bagName.Length > 0 && tradeOrder.sku_properties_name.IndexOf(bagName) != -1)
                                        {
                                            tradeOrder.bagName = bagName;
                                            tradeOrder.isBagOrder = 1;
                                        }
                                        if (bagSize.Length > 0 && tradeOrder.sku_properties_name.IndexOf(bagSize) != -1)
                                        {
                                            tradeOrder.bagSize = bagSize;
                                        }
                                        if (bagCount.Length > 0 && tradeOrder.sku_properties_name.IndexOf(bagCount) != -1)
                                        {
                                            tradeOrder.bagCount = bagCount;
                                            int tempCount = commonHelper.getIntCountFromString(bagCount);
                                            tradeOrder.bagRealCount = tempCount * (int)tradeOrder.num;
                                        }
                                    }
                                }
                            }
                        }
                        if (isOrderFirst)
                        {
                            // After a new line is saved, its SPU is recorded once per spu_id. The
                            // first time, title, SPU id, shop id and the current time go through
                            // dataHelper.sendSpuInfo. isSync is set only when errcode is "0",
                            // otherwise errmsg is kept, and a null response leaves both unset.
                            tradeOrder.Create();
                            CeErpTradeSpu considertradeSpu = CeErpTradeSpu.GetBySpuId(tradeOrder.spu_id);
                            if (considertradeSpu == null)
                            {
                                considertradeSpu = new CeErpTradeSpu();
                                considertradeSpu.spuId = tradeOrder.spu_id;
                                considertradeSpu.tid = tradeOrder.tid;
                                considertradeSpu.createTime = DateTime.Now;

                                dataSendSpuBean spusendbean = new dataSendSpuBean()
                                {
                                    ShortText1728890680485 = tradeOrder.title,
                                    ShortText1728890649488= tradeOrder.spu_id,
                                    shopId = ShopId.ToString(),
                                    Date1728891156995 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                };
                                dataResponseVo vos = dataHelper.sendSpuInfo(spusendbean);
                                if (vos != null)
                                {
                                   if ("0".Equals(vos.errcode))
                                    {
                                        considertradeSpu.isSync = true; 
                                    }
                                    else {
                                        considertradeSpu.message = vos.errmsg;
                                    }
                                }

                                considertradeSpu.Create();
                            }
                            // A SPU first seen more than 30 days ago, or with no createTime (read
                            // as DateTime.MinValue), makes isadd false for the whole trade.
                            DateTime times = considertradeSpu.createTime ?? DateTime.MinValue;
                            if (DateTime.Compare(times.AddDays(30),DateTime.Now)<0)
                            {
                                isadd = false;
                            }
                        }
                        else
                        {
                            tradeOrder.Update();
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Line failures are logged and rethrown, so no cell is created for this push.
                    XLog.SaveLog(0, res + "|order表：" + ex.Message);
                    throw ex;
                }
                // IsNew is assigned after the trade was saved above. It is written only if this
                // same object is saved again later, as the cell builders do through father.Update.
                trade.IsNew = isadd;
                CeErpTradeCell tradeCell = null;
                // A cell keyed by the trade id is created once. Later pushes leave an existing
                // cell alone and rely on the memo rebuild instead.
                tradeCell = CeErpTradeCell.GetByCtid_M(Obj.refOid);
                if (tradeCell == null)
                {
                    try
                    {
                        tradeCell = new CeErpTradeCell();
                        tradeCell.ctid = Obj.refOid;
                        tradeCell.OrderSn = Obj.refOid;
                        tradeCell.tid = Obj.refOid;
                        tradeCell.seller_memo = "";//将备注设为空，只有远程下单才会进行二次重新生成订单
                        tradeCell.payment = Convert.ToDouble(Obj.payment);
                        // AfterSalePayment starts equal to the trade payment.
                        tradeCell.AfterSalePayment = Convert.ToDouble(Obj.payment);
                        if (Obj.payTime != null)
                        {
                            tradeCell.pay_time = StampToDateTime(Obj.payTime);
                        }
                        tradeCell.ShopId = ShopId;
                        // In-stock trades go straight to Complete with the sample supplier,
                        // IsXianHuo = 1, FinishPlaceTime equal to the pay time and ProductCount
                        // from piccountnum. The branches below replace the supplier by keyword
                        // found in the collected text.
                        if (isXianHuo)
                        {
                            tradeCell.OrderState = (int)OrderState.Complete;
                            tradeCell.seller_memo = seller_memo;
                            tradeCell.SupplierId = Convert.ToInt32(webConfig.SampleOrderSupplier);
                            tradeCell.IsXianHuo = 1;
                            tradeCell.FinishPlaceTime = tradeCell.pay_time;
                            tradeCell.ProductCount = piccountnum.ToString();
                            // 封酒贴 uses its configured supplier. If the buyer also left a memo, the
                            // cell becomes a design job instead: HaveDesign (or the audit state
                            // for a known shop), ProductId 1 and IsXianHuo 0, with "现货" and all
                            // spaces removed from the memo.
                            if (seller_memo.IndexOf("封酒贴") != -1)
                            {
                                tradeCell.SupplierId = Convert.ToInt32(webConfig.Fengjiutie_supid);
                                if (trade.buyer_memo!="")//封酒贴组装
                                {
                                    tradeCell.OrderState = (int)OrderState.HaveDesign;
                                    tradeCell.ProductId = 1;
                                    tradeCell.IsXianHuo = 0;
                                    seller_memo = seller_memo.Replace("现货", "");
                                    seller_memo = seller_memo.Replace(" ", "");
                                    tradeCell.seller_memo = seller_memo;
                                    if (tradeCell.ShopId != 0)
                                    {
                                        tradeCell.OrderState = orderAudit(tradeCell.ShopId);
                                    }
                                }
                            }
                            else if (seller_memo.IndexOf("#") != -1)
                            {
                                // Fixed supplier ids for the remaining keywords. The tests form an
                                // else-if chain after 封酒贴, so the first matching keyword wins.
                                tradeCell.SupplierId = 87;//#特殊
                            }
                            else if (seller_memo.IndexOf("喜字贴") != -1)
                            {
                                tradeCell.SupplierId = 70;
                            }
                            else if (seller_memo.IndexOf("兔团团") != -1)
                            {
                                tradeCell.SupplierId = 101;
                            }
                            else if (seller_memo.IndexOf("手拉旗") != -1)
                            {
                                tradeCell.SupplierId = 108;
                            }

                            try
                            {
                                //现货匹配规则处理
                                string sql_piping = "select * from CE_ErpSupplier where IsClose = 0 and XianhuoMemo IS NOT NULL AND XianhuoMemo != ''";
                                // Matching rules come from the XianhuoMemo field of open
                                // suppliers, as a comma list that also accepts full-width commas.
                                // Each rule is either one word or word-word2. temp[i] maps the
                                // supplier id to the first word and temps[i] to the second word
                                // (or is empty), so index i pairs them.
                                DataTable dt_piping = ComBase<CeErpTradeCell>.ExecuteDataset(sql_piping).Tables[0];
                                List<Dictionary<string, string>> temp = new List<Dictionary<string, string>>();
                                List<Dictionary<string, string>> temps = new List<Dictionary<string, string>>();

                                foreach (DataRow dr in dt_piping.Rows)
                                {
                                    string rule = dr["XianhuoMemo"].ToString().Replace("，", ",");
                                    List<string> rules = rule.Split(',').ToList();
                                    foreach(var tms in rules)
                                    {
                                        if (string.IsNullOrEmpty(tms))
                                            continue;
                                     Dictionary<string, string> ruleis = new Dictionary<string, string>();
                                    Dictionary<string, string> ruleiscc = new Dictionary<string, string>();

                                    if (tms.IndexOf('-') > -1)
                                    {
                                        // For a rule containing more than one dash, only the first
                                        // two pieces are used.
                                        var cc = tms.Split('-').ToList();
                                        ruleis.Add(dr["id"].ToString(), cc[0]);
                                        ruleiscc.Add(dr["id"].ToString(), cc[1]);
                                    }
                                    else
                                    {
                                        ruleis.Add(dr["id"].ToString(), tms);
                                    }

                                    temp.Add(ruleis);
                                    temps.Add(ruleiscc);
                                    }
                                   
                                }

                                // 第一步全部单词匹配

                                List<string> clist = new List<string>();
                                List<string> clistsuccess = new List<string>();
                                List<string> success = new List<string>();
                                // A supplier qualifies when the collected text contains its first
                                // word and, for two-word rules, also the second. Two-word hits go
                                // to clistsuccess and take priority. Example: supplier 5 with
                                // "蓝-大" and supplier 7 with "蓝", text containing 蓝 and 大:
                                // clistsuccess = [5], clist = [5, 7], so only 5 is eligible.
                                for (var i = 0; i < temp.Count; i++)
                                {
                                    var v = temp[i];
                                    foreach (KeyValuePair<string, string> kv in v)
                                    {
                                        if (seller_memo.IndexOf(kv.Value) > -1)
                                        {
                                            //存在
                                            var cos = temps[i];
                                            if (cos.Count > 0)
                                            {
                                                foreach (KeyValuePair<string, string> kc in cos)
                                                {
                                                    if (seller_memo.IndexOf(kc.Value) > -1)
                                                    {
                                                        clistsuccess.Add(kc.Key);
                                                        clist.Add(kv.Key);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                clist.Add(kv.Key);
                                            }
                                        }
                                    }
                                }

                                if (clistsuccess.Count > 0)
                                {
                                    success = clistsuccess.Distinct().ToList();
                                }
                                else
                                {
                                    success = clist.Distinct().ToList();
                                }
                               
                                if (success.Count > 0)
                                {
                                    // When several distinct ids are eligible, one is chosen at
                                    // random using a new Random per call. With none, the
                                    // keyword-based supplier set above stands.
                                    Random rand = new Random();
                                    var selects = rand.Next(success.Count);
                                  
                                     tradeCell.SupplierId = Int32.Parse(success[selects]);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Matching errors are logged, and the keyword-based supplier is
                                // kept.
                                XLog.SaveLog(0, res + "|现货匹配|" + ex.Message);
                            }
                            // Old-customer flags are computed only for a trade seen for the first
                            // time. isOldAndInsertCustomerInfo also records the purchase and
                            // returns 2 when the quantity grew.
                            if (isFirst)
                            {
                                int isold = isOldAndInsertCustomerInfo(trade, tradeCell);
                                if (isold > 0)
                                {
                                    tradeCell.IsOldCustomer = 1;
                                    if (isold == 2)
                                        tradeCell.IsOldCustomerMore = 1;
                                }
                            }
                        }
                        tradeCell.Create();
                        // Each cell created here also gets an extend record with the yuanType
                        // origin and the oldType order type, provided Create succeeded.
                        CeErpTradeCellExtend.createInfo(tradeCell.ctid,(int)originType.yuanType,(int)orderType.oldType);
                    }
                    catch (Exception ex)
                    {
                        // Creation errors are logged, not rethrown, so the 物料 step and the memo
                        // rebuild still run.
                        XLog.SaveLog(0, res + "|cell创建" + ex.Message);
                    }
                }
                // A memo of exactly 物料, after cleanup and nickname removal, marks the cell as a
                // finished sample: Complete, all design and placing times now, IsSample 1 and the
                // sample supplier. This happens on every push with that memo, not only the first.
                if (Obj.sellerMemo == "物料")
                {
                    tradeCell.seller_memo = "(" + trade.tid + ")-物料";
                    tradeCell.OrderState = (int)OrderState.Complete;
                    tradeCell.WaitDesignTime = DateTime.Now;
                    tradeCell.FinishDesignTime = DateTime.Now;
                    tradeCell.StartDesignTime = DateTime.Now;
                    tradeCell.FinishPlaceTime = DateTime.Now;
                    tradeCell.IsSample = 1;
                    tradeCell.SupplierId = Convert.ToInt32(webConfig.SampleOrderSupplier);
                    tradeCell.Update();
                }
                // Cells are rebuilt from the memo only when it changed, and errors are logged so
                // the trade and lines saved above remain. The memo passed is the one with the
                // nickname element removed.
                if(seller_memo_changed)
                {
                    try
                    {
                        createCellOrder(trade, Obj.refOid, Obj.sellerMemo, Obj.openBuyerNick);
                    }
                    catch (Exception ex)
                    {
                        XLog.SaveLog(0, res + "|2|" + ex.Message);
                    }
                }
            }
        }

        #endregion

        #region 请求TMC交易推送的新格式推送信息（暂未启用，根据业务需求）
        /// <summary>
        /// 响应TMC消息的，主要是订单内核生成，获取到key，请求TMC返回订单信息
        /// </summary>
        /// <param name="res"></param>
        public static void Api_TmcTradeMsg_Create(string res)
        {
            // Variant of Api_TmcTradeMsg with differences. Parse and cell errors are rethrown, and
            // every CANCEL is skipped with no JD exception and no posCode list. Buyer and receiver
            // fields are set only for new trades, and there is no refund, SPU or bag handling.
            Api_tmc_trade_info_Obj obj = null;
            if (res == "")
                return;
            try
            {
                res = GetUTF8String(Encoding.UTF8.GetBytes(res));
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Api_tmc_trade_info_Obj>(res);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, res + "|1 create|" + ex.Message);
                // Rethrown after logging, so the caller sees the malformed input.
                throw ex;
            }
            if (obj == null)
            {
                XLog.SaveLog(0, "create Api_tmc_trade_info_Obj isNull");
            }
            else
            {
                Api_tmc_trade_info_Obj.Content Obj = obj.content;
                var lines = Obj.lines;
                //如果订单状态是已删除，这个tb会推送一个，这里主动处理
                if (Obj.status == "DELETED" || Obj.status == "CANCEL" || Obj.status == "UNKNOWN" || Obj.status == "UNPAID")
                {
                    return;
                }
                bool isFirst = false;
                CeErpTrade trade = null;

                trade = CeErpTrade.Get(Obj.refOid);
                // Only new trades receive price, fees, buyer, seller and receiver fields. Status,
                // flag, times and memos are refreshed on every push.
                if (trade == null)
                {
                    isFirst = true;
                    trade = new CeErpTrade();
                    trade.tid = Obj.refOid;
                    trade.type = Obj.refType;
                    trade.price = Convert.ToDouble(Obj.totalPrice);
                    trade.discount_fee = Convert.ToDouble(Obj.discountFee);
                    trade.total_fee = Convert.ToDouble(Obj.totalFee);
                    trade.created = StampToDateTime(Obj.orderTime);
                    if (Obj.payTime != null && Obj.payTime.Length > 0)
                    {
                        trade.pay_time = StampToDateTime(Obj.payTime);
                    }
                    if (Obj.posCode != null)
                        trade.posCode = Obj.posCode;
                    trade.buyer_nick = GetNull_tostring(Obj.openBuyerNick);
                    trade.buyer_id = GetNull_tostring(Obj.openBuyerId);
                    trade.seller_nick = GetNull_tostring(Obj.openSellerNick);
                    if (trade.seller_nick == "")
                    {
                        trade.seller_nick = getShopNameByECode(trade.posCode);
                    }
                    trade.payment = Convert.ToDouble(Obj.payment);
                    trade.receiver_state = Obj.receiverState;
                    trade.receiver_city = Obj.receiverCity;
                    trade.receiver_town = GetNoNullValue_string(Obj.receiverTown);
                    trade.receiver_district = GetNoNullValue_string(Obj.receiverDistrict);
                }
                trade.status = Obj.status;
                trade.seller_flag = Obj.flag;
                if (Obj.modifyTime != null && Obj.modifyTime.Length > 0)
                {
                    trade.modified = StampToDateTime(Obj.modifyTime);
                }
                if (Obj.finishTime != null && Obj.finishTime.Length > 0)
                {
                    trade.end_time = StampToDateTime(Obj.finishTime);
                }
                if (Obj.shippingTime != null && Obj.shippingTime.Length > 0)
                {
                    trade.delivery_time = StampToDateTime(Obj.shippingTime);
                }
                trade.buyer_memo = GetNoNullValue_string(Obj.buyerMemo);
                // The raw push memo is compared with the stored cleaned one, so a memo containing
                // line breaks or '*' reads as changed on every push.
                bool seller_memo_changed = false;//判断备注是否有更改
                if (trade.seller_memo != Obj.sellerMemo)
                {
                    seller_memo_changed = true;
                }
                trade.seller_memo = GetNoNullValue_string(Obj.sellerMemo);
                if (isFirst)
                {
                    trade.Create();
                }
                else
                {
                    trade.Update();
                }
                int piccountnum = 0;
                bool isXianHuo = false;//是否现货
                string seller_memo = "(" + trade.tid + ")现货-";
                try
                {
                    foreach (Api_tmc_trade_info_Obj.LinesItem or in lines)
                    {
                        CeErpTradeOrder tradeOrder = CeErpTradeOrder.GetByOid(or.refOlId);
                        bool isOrderFirst = false;
                        if (tradeOrder == null)
                        {
                            tradeOrder = new CeErpTradeOrder();
                            isOrderFirst = true;
                        }
                        // Every field of the line is rewritten on each push, including oid and
                        // tid.
                        tradeOrder.tid = trade.tid;
                        tradeOrder.oid = or.refOlId;
                        tradeOrder.buyer_nick = trade.buyer_nick;
                        tradeOrder.refund_status = or.refundStatus;
                        tradeOrder.status = trade.status;
                        tradeOrder.title = or.title;
                        tradeOrder.price = Convert.ToDouble(or.price);
                        if (or.picUrl != null)
                            tradeOrder.pic_path = or.picUrl;
                        tradeOrder.num = Convert.ToDouble(or.num.ToString());
                        tradeOrder.payment = Convert.ToDouble(or.price);
                        // In this variant, only 现货 and 封酒贴 (without 定制) mark a line as in stock.
                        // The spaces after "；" stay in the memo; the 封酒贴 branch below strips them
                        // along with 现货.
                        if (or.refSkuId != null && or.standards != null && (or.standards.IndexOf("现货") != -1 || or.standards.IndexOf("封酒贴") != -1) && or.standards.IndexOf("定制") == -1)
                        {
                            tradeOrder.sku_properties_name = or.standards;
                            tradeOrder.sku_id = or.refSkuId;
                            isXianHuo = true;
                            seller_memo += tradeOrder.sku_properties_name;
                            seller_memo = seller_memo + "-数量：" + tradeOrder.num.ToString() + "；      ";
                            piccountnum += (int)tradeOrder.num;
                        }
                        if (isOrderFirst)
                        {
                            tradeOrder.Create();
                        }
                        else
                        {
                            tradeOrder.Update();
                        }
                    }
                }
                catch (Exception ex)
                {
                    XLog.SaveLog(0, res + "|create order表：" + ex.Message);
                    throw ex;
                }
                CeErpTradeCell tradeCell = null;
                tradeCell = CeErpTradeCell.GetByCtid_M(Obj.refOid);
                if (tradeCell == null)
                {
                    try
                    {
                        tradeCell = new CeErpTradeCell();
                        tradeCell.ctid = Obj.refOid;
                        tradeCell.tid = Obj.refOid;
                        tradeCell.seller_memo = "";//将备注设为空，只有远程下单才会进行二次重新生成订单
                        tradeCell.payment = Convert.ToDouble(Obj.payment);
                        tradeCell.AfterSalePayment = Convert.ToDouble(Obj.payment);
                        if (Obj.payTime != null)
                        {
                            tradeCell.pay_time = StampToDateTime(Obj.payTime);
                        }
                        CeErpShop shopic = CeErpShop.GetShopIdByName(trade.seller_nick);
                        int ShopId = 0;
                        if (shopic != null)
                        {
                            ShopId = shopic.ID;
                        }
                        tradeCell.ShopId = ShopId;
                        if (isXianHuo)
                        {
                            // FinishPlaceTime is set to now here and then replaced by the pay time
                            // a few lines below.
                            tradeCell.FinishPlaceTime = DateTime.Now;
                            tradeCell.OrderState = (int)OrderState.Complete;
                            tradeCell.seller_memo = seller_memo;
                            tradeCell.SupplierId = Convert.ToInt32(webConfig.SampleOrderSupplier);
                            tradeCell.IsXianHuo = 1;
                            if (seller_memo.IndexOf("封酒贴") != -1)
                            {
                                tradeCell.SupplierId = Convert.ToInt32(webConfig.Fengjiutie_supid);
                                if (trade.buyer_memo != "")//封酒贴组装
                                {
                                    tradeCell.OrderState = (int)OrderState.HaveDesign;
                                    tradeCell.ProductId = 1;
                                    tradeCell.IsXianHuo = 0;
                                    seller_memo = seller_memo.Replace("现货", "");
                                    seller_memo = seller_memo.Replace(" ", "");
                                    tradeCell.seller_memo = seller_memo;
                                    if (tradeCell.ShopId != 0)
                                    {
                                        tradeCell.OrderState = orderAudit(tradeCell.ShopId);
                                    }
                                }
                            }
                            else if (seller_memo.IndexOf("喜字贴") != -1)
                            {
                                tradeCell.SupplierId = 70;
                            }
                            tradeCell.FinishPlaceTime = tradeCell.pay_time;
                            tradeCell.ProductCount = piccountnum.ToString();

                            if (isFirst)
                            {
                                // Same mapping as elsewhere: 2 sets both old-customer flags, 1
                                // only IsOldCustomer.
                                int isold = isOldAndInsertCustomerInfo(trade, tradeCell);
                                if (isold == 2)
                                {
                                    tradeCell.IsOldCustomer = 1;
                                    tradeCell.IsOldCustomerMore = 1;
                                }
                                else if (isold == 1)
                                {
                                    tradeCell.IsOldCustomer = 1;
                                }
                            }
                        }
                        tradeCell.Create();
                    }
                    catch (Exception ex)
                    {
                        XLog.SaveLog(0, res + "|create cell创建" + ex.Message);
                        // Cell creation errors are rethrown here, unlike in Api_TmcTradeMsg.
                        throw ex;
                    }
                }
                // The rebuild also requires the stored memo to be non-empty.
                if (seller_memo_changed && trade.seller_memo.Length > 0)
                {
                    try
                    {
                        createCellOrder(trade, Obj.refOid, Obj.sellerMemo, Obj.openBuyerNick);
                    }
                    catch (Exception ex)
                    {
                        XLog.SaveLog(0, res + "|2_create|" + ex.Message);
                    }
                }
            }
        }
        #endregion

        #region 订单创建（业务逻辑，包括拆分单、合单和独立单）

        /// <summary>
        /// 订单创建
        /// </summary>
        /// <param name="father"></param>
        public static void createCellOrder(CeErpTrade father, string tid, string smemo, string buyer, bool isJump = false)
        {
            // Rebuilds the cells of one trade from its seller memo. Line breaks become spaces, so
            // they neither split parts nor end up inside cell memos.
            smemo = smemo.Replace("\r", " ");
            smemo = smemo.Replace("\n", " ");
            // isScrap means the existing cells may be discarded and regenerated. It turns false as
            // soon as one existing cell has progressed past the threshold for this memo type.
            bool isScrap = true;//默认是作废
            string sql = "select * from ce_erptradecell where tid='" + SqlSafe(tid) + "';";
            // All cells sharing the tid are loaded, split cells included, since those keep the
            // parent trade id in tid.
            DataTable dt = ComBase<CeErpTradeCell>.ExecuteDataset(sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if (smemo.IndexOf("封酒贴") != -1)
                    {
                        // For 封酒贴 memos, an in-stock cell at FinishDesign or later, or a normal
                        // cell beyond HaveDesign, blocks the rebuild.
                        if (Convert.ToInt32(dr["IsXianHuo"]) == 1 && Convert.ToInt32(dr["OrderState"]) >= (int)OrderState.FinishDesign)
                        {
                            //说明现货封酒贴之前生成过了
                            isScrap = false;
                            break;
                        }
                        if (Convert.ToInt32(dr["IsXianHuo"]) == 0 && Convert.ToInt32(dr["OrderState"]) > (int)OrderState.HaveDesign)
                        {
                            //普通封酒贴之前生成过了
                            isScrap = false;
                            break;
                        }
                    }
                    else
                    {
                        // Here && binds tighter than ||. A cell beyond HaveDesign blocks memos
                        // without 礼物, and a cell at FinishDesign or later blocks memos containing
                        // 礼物 or 寄样.
                        if (Convert.ToInt32(dr["OrderState"]) > (int)OrderState.HaveDesign && smemo.IndexOf("礼物") == -1 || Convert.ToInt32(dr["OrderState"]) >= (int)OrderState.FinishDesign && smemo.IndexOf("礼物") != -1 || Convert.ToInt32(dr["OrderState"]) >= (int)OrderState.FinishDesign && smemo.IndexOf("寄样") != -1)
                        {
                            //说明重复了，该单不可以作废
                            isScrap = false;
                            break;
                        }
                    }

                }
                //得到isScrap为true的情况才作废，其余情况全部需要更新
                if (isScrap)
                {
                    // When rebuilding, any cell whose ctid contains "C" shows an earlier split.
                    // All cells of the tid are then deleted in one statement, and the loop stops
                    // after the first such cell.
                    foreach (DataRow dr in dt.Rows)
                    {
                        // 以C开头的说明是拆分单标记
                        if (dr["ctid"].ToString().IndexOf("C") != -1)
                        {
                            // 说明该单起码之前已经存在拆分单，那么先删除该单已有拆分单
                            string delSql = "delete from CE_ErpTradeCell where tid='" + SqlSafe(tid) + "'";
                            ComBase<CeErpTradeCell>.ExecuteNonQuery(delSql.ToString());
                            break;
                        }
                    }
                }
            }
            // isJump forces the rebuild even when a cell has progressed. It is applied after the
            // delete step, so it does not remove old split cells by itself.
            if (isJump)
            {
                isScrap = true;//前面备注错乱，强制重新生成
                LogHelper.addLog(tid, 0, "原单强制重新生成", (int)OrderState.Init);
            }
            //补差价--补差价有商品预下单信息，不进行拆分预下单，为原单追加修改数据，补充下单，收货地址、卖家备注、订单类型写待处理或者待审核
            if (smemo.IndexOf("补差价") != -1)
            {
                // 补差价 memos are never split: the cell keyed by the tid is filled from the trade
                // and linked to the trade it tops up. In this branch isFirst is true when the cell
                // already exists (saved with Update) and false for a new one (saved with Create).
                CeErpTradeCell tradeCell = null;
                tradeCell = CeErpTradeCell.GetByCtid(tid);
                bool isFirst = true;
                if (tradeCell == null)
                {
                    tradeCell = new CeErpTradeCell();
                    tradeCell.ctid = tid;
                    tradeCell.OrderSn = tid;
                    tradeCell.tid = tid;
                    isFirst = false;
                }
                if (tradeCell.ShopId == 0)
                {
                    CeErpShop ShopId = CeErpShop.GetShopIdByName(father.seller_nick);
                    int ShopIds = 0;
                    if (ShopId != null)
                    {
                        ShopIds = ShopId.ID;
                    }
                    tradeCell.ShopId = ShopIds;
                }
                // For every trade type except PDD, a cell already at WaitPlaceOrder or later is
                // left untouched and the method returns.
                if (father.type != "PDD")
                {
                    if (tradeCell.OrderState >= (int)OrderState.WaitPlaceOrder)
                        return;
                }
                tradeCell.seller_memo = smemo;
                tradeCell.payment = Convert.ToDouble(father.payment);
                tradeCell.AfterSalePayment = Convert.ToDouble(father.payment);
                tradeCell.pay_time = father.pay_time;

                smemo = smemo.Replace("：", ":");//有的单子冒号是中文格式，需要转换之后才可以拆分
                // After the full-width colon is normalized, the text after the first colon is
                // taken as the referenced tid: "补差价：12345" gives "12345". Text after a second
                // colon is ignored.
                string[] items = smemo.Split(':');
                if (items.Length > 1)
                {
                    string repairedTid = items[1];
                    string repairedSql = "select top 1 * from ce_erptradecell where tid='" + SqlSafe(repairedTid) + "'";
                    DataTable tempDt = ComBase<CeErpTradeCell>.ExecuteDataset(repairedSql).Tables[0];
                    // If that trade has a cell, its first row supplies ptid, state (except for
                    // PDD), customer, designer, supplier and the design and placing times. The
                    // memo is then rewritten to "补差价:" plus ptid. Without a match, the cell keeps
                    // the original memo and its own state.
                    if (tempDt.Rows.Count > 0)
                    {
                        tradeCell.ptid = tempDt.Rows[0]["tid"].ToString();
                        if (father.type != "PDD")
                        {
                            tradeCell.OrderState = Convert.ToInt32(tempDt.Rows[0]["OrderState"]);
                        }

                        tradeCell.CustomerUserId = Convert.ToInt32(tempDt.Rows[0]["CustomerUserId"]);
                        tradeCell.DesignUserId = Convert.ToInt32(tempDt.Rows[0]["DesignUserId"]);
                        tradeCell.SupplierId = Convert.ToInt32(tempDt.Rows[0]["SupplierId"]);
                        tradeCell.seller_memo = "补差价:" + tradeCell.ptid;
                        tradeCell.payment = father.payment;
                        tradeCell.IsSample = 2;
                        if (tempDt.Rows[0]["WaitDesignTime"] != DBNull.Value)
                        {
                            tradeCell.WaitDesignTime = Convert.ToDateTime(tempDt.Rows[0]["WaitDesignTime"]);
                        }
                        if (tempDt.Rows[0]["StartDesignTime"] != DBNull.Value)
                        {
                            tradeCell.StartDesignTime = Convert.ToDateTime(tempDt.Rows[0]["StartDesignTime"]);
                        }
                        if (tempDt.Rows[0]["FinishDesignTime"] != DBNull.Value)
                        {
                            tradeCell.FinishDesignTime = Convert.ToDateTime(tempDt.Rows[0]["FinishDesignTime"]);
                        }
                        if (tempDt.Rows[0]["FinishPlaceTime"] != DBNull.Value)
                        {
                            tradeCell.FinishPlaceTime = Convert.ToDateTime(tempDt.Rows[0]["FinishPlaceTime"]);
                        }
                    }
                }
                if (isFirst)
                {
                    tradeCell.Update();
                }
                else
                {
                    // A new 补差价 cell also sets orderType 20 on the trade and records an extend row
                    // with changeType.
                    father.create_time = DateTime.Now;
                    father.orderType = 20;
                    father.Update();
                    tradeCell.Create();
                    CeErpTradeCellExtend.createInfo(tradeCell.ctid, (int)orderType.changeType, (int)originType.yuanType);
                }
                // repairDesign informs the design work core of the top-up, using the referenced
                // tid and this payment. A log entry and sukura data follow.
                ApiVo obj = new ApiVo();
                obj.orderNumber = tradeCell.ptid;
                obj.payment = tradeCell.payment;
                obj.actionName = "repairDesign";
                designHelper.API_WorkCore(obj);
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, tradeCell.seller_memo, tradeCell.OrderState);
                CeErpSukuraData.createInfo(tradeCell.ctid, 1);
                isScrap = false;//已经更新原单，不需要继续往下走了
            }
            //拿样订单
            else if (smemo.IndexOf("拿样订单") != -1)
            {
                // 拿样订单 memos give one finished sample cell keyed by the tid: Complete, IsSample 1,
                // sample supplier and not an old customer. A new cell also stamps the trade's
                // create_time.
                CeErpTradeCell tradeCell = null;
                tradeCell = CeErpTradeCell.GetByCtid(tid);
                if (tradeCell == null)
                {
                    tradeCell = new CeErpTradeCell();
                    if (tradeCell.ShopId == 0)
                    {
                        CeErpShop shop = CeErpShop.GetShopIdByName(father.seller_nick);
                        int ShopId = 0;
                        if (shop != null)
                        {
                            ShopId = shop.ID;
                        }
                        tradeCell.ShopId = ShopId;
                    }
                    tradeCell.ctid = tid;
                    tradeCell.OrderSn = tid;
                    tradeCell.tid = tid;
                    tradeCell.seller_memo = smemo;
                    tradeCell.payment = Convert.ToDouble(father.payment);
                    tradeCell.pay_time = father.pay_time;
                    tradeCell.AfterSalePayment = Convert.ToDouble(father.payment);
                    tradeCell.OrderState = (int)OrderState.Complete;
                    tradeCell.FinishPlaceTime = DateTime.Now;
                    tradeCell.IsSample = 1;
                    tradeCell.SupplierId = Convert.ToInt32(webConfig.SampleOrderSupplier);
                    tradeCell.IsOldCustomer = 0;
                    father.create_time = DateTime.Now;
                    father.Update();
                    tradeCell.Create();
                    CeErpTradeCellExtend.createInfo(tradeCell.ctid, (int)originType.yuanType, (int)orderType.oldType);
                }
                else
                {
                    tradeCell.IsSample = 1;
                    tradeCell.seller_memo = smemo;
                    tradeCell.OrderState = (int)OrderState.Complete;
                    tradeCell.FinishPlaceTime = DateTime.Now;
                    tradeCell.IsOldCustomer = 0;
                    tradeCell.Update();
                }
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, tradeCell.seller_memo, tradeCell.OrderState);
                CeErpSukuraData.createInfo(tradeCell.ctid, 1);
                isScrap = false;//已经更新原单，不需要继续往下走了

            }
            if (isScrap)
            {
                // A '*' anywhere in the memo stops the rebuild without touching the cells.
                if (smemo.IndexOf("*") != -1)
                {
                    return;//这个订单属于错乱的订单
                }
                // The brace format, such as "100-{A+B}-...", goes to createNewSplitFn, which
                // derives the variants itself.
                if (smemo.IndexOf("{") != -1 && smemo.IndexOf("+") != -1)// {}里的信息用于拆分
                {
                    createNewSplitFn(smemo, father);
                }
                else
                {
                    string[] mealsplit = null;//拆分后的外层数据
                    //如果备注中存在中文逗号时，进行一下备注清洗
                    if (smemo.IndexOf("，") != -1)
                    {
                        // Full-width commas count as separators, and an empty part (",,") aborts
                        // the rebuild.
                        smemo = smemo.Replace('，', ',');
                    }
                    if (smemo.IndexOf(",,") != -1)
                    {
                        return;
                    }
                    mealsplit = smemo.Split(',');
                    int orderIndex = 1;
                    int heCount = 0;
                    bool isMulty = false;
                    // heCount counts 合包 parts, and only when there are several parts. Exactly one
                    // 合包 part sends the whole memo to createHebaoCell at index 0 with no remainder
                    // price, so a single cell covers all parts.
                    if (mealsplit.Length > 1)
                    {
                        isMulty = true;
                        foreach (string temp in mealsplit)
                        {
                            if (temp.IndexOf("合包") != -1)
                            {
                                heCount++;
                            }
                        }
                    }
                    if (heCount == 1)
                    {
                        createHebaoCell(isMulty, 0, smemo, father);
                    }
                    else
                    {
                        // hePrice starts at the trade payment. Each builder subtracts the price it
                        // parsed for its part, and whatever remains becomes the price of the
                        // combined 合包 cell.
                        decimal hePrice = Convert.ToDecimal(father.payment);
                        string hebao = "";
                        // Non-合包 parts are dispatched by keyword in the order logo/LOGO, 寄样, 礼物,
                        // then the general builder, numbered by orderIndex from 1. 合包 parts are
                        // gathered into one comma-joined string. Example: "P1,P2合包,P3合包" makes
                        // cell C1_tid from P1 and one 合包 cell C2_tid from "P2合包,P3合包".
                        foreach (string everyMeall in mealsplit)
                        {
                            if (everyMeall.IndexOf("合包") != -1)
                            {
                                hebao += everyMeall;
                                hebao += ",";
                            }
                            else
                            {
                                if (everyMeall.IndexOf("logo") != -1 || everyMeall.IndexOf("LOGO") != -1)
                                {
                                    createLogoCell(isMulty, orderIndex, everyMeall, father, ref hePrice, mealsplit.Length);
                                }
                                else if (everyMeall.IndexOf("寄样") != -1)
                                {
                                    createDemoCell(isMulty, orderIndex, everyMeall, father, ref hePrice, mealsplit.Length);
                                }
                                else if (everyMeall.IndexOf("礼物") != -1)
                                {
                                    createSmallGiftCell(isMulty, orderIndex, everyMeall, father, ref hePrice, mealsplit.Length);
                                }
                                else
                                    createNotHeBaoCell(isMulty, orderIndex, everyMeall, father, ref hePrice, mealsplit.Length);
                                orderIndex++;
                            }
                        }
                        bool HehaoHasCreate = false;
                        // The trailing comma is removed, and the gathered 合包 parts become one cell
                        // at the next index with the leftover hePrice.
                        if (hebao.Length > 0)//剩下全部都是合包的数据
                        {
                            HehaoHasCreate = true;
                            hebao = hebao.Substring(0, hebao.Length - 1);
                            createHebaoCell(isMulty, orderIndex, hebao, father, hePrice);
                            orderIndex++;
                        }
                        // orderIndex ends one past the last created part. A value above 2 means at
                        // least two cells were built, so the unsplit cell keyed by the tid itself
                        // is deleted. With a single part, orderIndex ends at 2 and that cell is
                        // the one written.
                        if (orderIndex > 2)
                        {
                            try
                            {
                                //拆分后删除原来的单子
                                string delSql = "delete from CE_ErpTradeCell where ctid='" + SqlSafe(tid) + "';";
                                ComBase<CeErpTradeCell>.ExecuteNonQuery(delSql.ToString());

                                LogHelper.addLog(tid, 0, "delete ctid=tid orderidx=" + orderIndex.ToString(), (int)OrderState.Init);
                                // Price check: when no 合包 cell took the remainder and it is
                                // neither about zero nor the untouched full payment, all cells of
                                // the tid go to orderstate 0. Example: payment 100 split into 60
                                // and 30 leaves 10, so the cells are reset. If no part price could
                                // be parsed, 100 remains and nothing is reset.
                                if (Math.Abs(hePrice) > Convert.ToDecimal(0.01) && hePrice != Convert.ToDecimal(father.payment) && !HehaoHasCreate)
                                {
                                    string delSql2 = "update CE_ErpTradeCell with(rowlock) set orderstate=0 where tid='" + SqlSafe(tid) + "';";
                                    ComBase<CeErpTradeCell>.ExecuteNonQuery(delSql2.ToString());
                                    LogHelper.addLog(tid, 0, "拆分金额相加与总金额不等", (int)OrderState.Init);
                                }
                            }
                            catch (Exception ex)
                            {
                                // On failure the deletion of the unsplit cell is tried once more
                                // outside the try.
                                XLog.SaveLog(0, tid + "|删除首单错误|" + ex.Message);
                                string delSqlCZCW = "delete from CE_ErpTradeCell where ctid='" + SqlSafe(tid) + "';";
                                ComBase<CeErpTradeCell>.ExecuteNonQuery(delSqlCZCW.ToString());
                            }
                        }

                        // When the trade has exactly one line with a positive total, its spu_id is
                        // copied to the extend record of every cell of the tid. Missing records
                        // (ID 0) are created.
                        string sqlcellOrder = string.Format(@"SELECT * FROM [dbo].[CE_ErpTradeOrder] WHERE tid = '{0}' and total_fee > 0", SqlSafe(father.tid));//order表tid
                        DataTable dtCellOrder = SqlHelper.ExecuteDataSet(sqlcellOrder).Tables[0];
                        if (dtCellOrder != null && dtCellOrder.Rows.Count == 1)
                        {
                            string sqlCell = string.Format(@"SELECT ctid FROM [dbo].[CE_ErpTradeCell] WHERE tid = '{0}'", SqlSafe(father.tid));//cell表tid
                            DataTable dtCell = SqlHelper.ExecuteDataSet(sqlCell).Tables[0];
                            if (dtCell != null && dtCell.Rows.Count > 0)
                            {
                                foreach (DataRow dr in dtCell.Rows)
                                {
                                    CeErpTradeCellExtend extend = CeErpTradeCellExtend.getByTid(dr["ctid"].ToString());
                                    if (extend == null)
                                    {
                                        extend = new CeErpTradeCellExtend();
                                        extend.ctid = dr["ctid"].ToString();
                                    }
                                    extend.spu_id = dtCellOrder.Rows[0]["spu_id"].ToString();
                                    if (extend.ID == 0)
                                    {
                                        extend.Create();
                                    }
                                    else
                                    {
                                        extend.Update();
                                    }
                                  
                                }
                            }
                        }
                        
                    }
                }

            }
        }

        /// <summary>
        /// 新格式备注，订单处理逻辑
        /// </summary>
        /// <param name="smemo"></param>
        /// <param name="father"></param>
        public static void createNewSplitFn(string smemo, CeErpTrade father)
        {

            if (smemo.IndexOf("合包") != -1)//合包格式：数量-印刷方式{分割内容 }-材质-尺寸1{分割内容}+尺寸2{分割内容}-工艺
            {
                // A 合包 memo in brace format is passed whole to createHebaoCell as one unsplit
                // cell.
                createHebaoCell(false, 0, smemo, father);
            }
            else
            {
                int orderIndex = 0;
                // MidStrEx returns the text between { and }, and its '+' pieces fix the number of
                // cells N. Each '-' segment containing a brace must hold exactly N pieces, and
                // variant i takes piece i. Example: "100-{A+B}-纸-{S1+S2}-工艺-acc" gives
                // "100-A-纸-S1-工艺-acc" and "100-B-纸-S2-工艺-acc".
                string split = commonHelper.MidStrEx(smemo, "{", "}");//内容区域
                string[] splits = split.Split('+');
                orderIndex = splits.Length;
                string[] remainArr = smemo.Split('-');
                for (int i = 0; i < orderIndex; i++)
                {
                    string parseStr = "";
                    foreach (string split_first in remainArr)
                    {
                        string asplit = "";
                        if (split_first.IndexOf("{") != -1)
                        {
                            asplit = commonHelper.MidStrEx(split_first, "{", "}");//内容区域
                            string[] asplits = asplit.Split('+');
                            if (asplits.Length != orderIndex)
                            {
                                // A count mismatch logs and returns. Cells already built for
                                // earlier variants stay, and the unsplit cell is not deleted.
                                XLog.SaveLog(0, father.tid + ",备注大括号内的元素个数不相等");
                                return;
                            }
                            parseStr += asplits[i];
                        }
                        else
                            parseStr += split_first;
                        parseStr += "-";
                    }
                    parseStr = parseStr.Substring(0, parseStr.Length - 1);
                    // Prices: the first cell gets the payment minus N × 0.1 and each other cell
                    // 0.1, so payment 50 with N = 2 gives 49.8 and 0.1.
                    if (i == 0)
                        createNewSplitCell(true, i + 1, parseStr, father, father.payment - orderIndex * 0.1, orderIndex);
                    else
                        createNewSplitCell(true, i + 1, parseStr, father, 0.1, orderIndex);
                }
                try
                {
                    //该单为拆分单，要删除该合并单（这一步仅可以最后进行）
                    string delSql = "delete from CE_ErpTradeCell where ctid='" + SqlSafe(father.tid) + "'";
                    // The unsplit cell keyed by the tid is deleted only after all variants were
                    // built. A failure is logged and the variant cells remain.
                    ComBase<CeErpTradeCell>.ExecuteNonQuery(delSql.ToString());
                    LogHelper.addLog(father.tid, 0, "新拆分方法 delete ctid=tid ", (int)OrderState.Init);
                }
                catch (Exception ex)
                {
                    XLog.SaveLog(0, "|新拆分删除首单错误|" + ex.Message);
                }
            }

        }

        /// <summary>
        /// logo格式推送生成处理（普通推送的一种）
        /// </summary>
        /// <param name="itemMemo"></param>
        /// <param name="tid"></param>
        public static void createLogoCell(bool isMulty, int orderIndex, string itemMemo, CeErpTrade father, ref decimal hePrice, int totalCount)
        {
            // Builds a logo cell from a part laid out as quantity-name-text-account, followed by a
            // price in multi-part memos. Fewer than four '-' elements saves nothing.
            if (itemMemo.Length <= 0)
                return;
            string tid = "";
            string soTag = "";
            // In a multi-part memo the cell key is "C{orderIndex}_{tid}" with SplitTag
            // "C{orderIndex}". For a single part the key is the tid itself, matching the unsplit
            // cell created at push time.
            if (isMulty && itemMemo.Length > 2)
            {
                tid = "C" + orderIndex.ToString() + "_" + father.tid;
                soTag = "C" + orderIndex.ToString();

            }
            else
            {
                if (itemMemo.Length > 2)
                    tid = father.tid;
            }
            CeErpTradeCell tradeCell = null;
            tradeCell = CeErpTradeCell.GetByCtid(tid);
            bool isFirst = false;
            if (tradeCell == null)
            {
                tradeCell = new CeErpTradeCell();
                isFirst = true;
            }
            tradeCell.ctid = tid;
            tradeCell.OrderSn = tid;
            tradeCell.tid = father.tid;
            tradeCell.SplitTag = soTag;
            if (tradeCell.ShopId == 0)
            {
                CeErpShop shopObj = CeErpShop.GetShopIdByName(father.seller_nick);
                int ShopId = 0;
                if (shopObj != null)
                {
                    ShopId = shopObj.ID;
                }
                tradeCell.ShopId = ShopId;
            }
            // Rebuilding as a logo cell clears sample flags 1 and 2 along with their ptid, and
            // clears the electronic-draft flag.
            if (tradeCell.IsSample == 1 || tradeCell.IsSample == 2)
            {
                tradeCell.IsSample = 0;
                tradeCell.ptid = "";
            }
            if (tradeCell.isDianziOrder == 1)
            {
                tradeCell.isDianziOrder = 0;
            }
            string[] splitItems = itemMemo.Split('-');
            if (splitItems.Length < 4)
                return;
            string pInt = splitItems[0];
            string pName = splitItems[1];
            string taobaoAcc = splitItems[3];
            // The account is looked up among open users. A hit sets CustomerUserId and, unless a
            // designer already holds the cell past HaveDesign, sets the state to HaveDesign or to
            // the shop's audit state (-1 audited, 2 not).
            DataRow usr = getUserInfoByAccount(taobaoAcc);
            if (usr != null)
            {
                tradeCell.CustomerUserId = Convert.ToInt32(usr["ID"]);
                // 此订单是查单时子单已满
                if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                {
                    // 该订单已被排设计 不需要下一步动作 do nothing
                }
                else
                {
                    tradeCell.OrderState = (int)OrderState.HaveDesign;
                    if (tradeCell.ShopId != 0)
                    {
                        tradeCell.OrderState = orderAudit(tradeCell.ShopId);
                    }
                }
            }
            // The product is the one whose uuid is "logo". If none exists, the method stops before
            // saving anything.
            tradeCell.ProductId = getProductIdByName("logo");
            if (tradeCell.ProductId == 0)
            {
                return;
            }
            tradeCell.ProductCount = pInt;
            // In a multi-part memo element 4 is the price, with an optional 元. It becomes the
            // payment and is subtracted from hePrice. A missing or unparsable price is ignored
            // silently, leaving the payment unchanged and the full amount in hePrice.
            if (isMulty)
            {
                try
                {
                    string payCount = splitItems[4];
                    if (payCount.IndexOf("元") != -1)
                    {
                        payCount = payCount.Replace("元", "");
                    }
                    tradeCell.payment = Convert.ToDouble(payCount);
                    hePrice -= Convert.ToDecimal(payCount);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                tradeCell.payment = Convert.ToDouble(father.payment);
                tradeCell.AfterSalePayment = Convert.ToDouble(father.payment);
            }

            var tid_memo = "(" + tradeCell.OrderSn + ")-";

            string otherMemo = "";
            // The account (element 3) is dropped, elements 0–2 form the memo and elements from 4
            // go to otherMemo. A dash follows element i while i < length − 2. Example:
            // "500-logo-贴纸-acc" for tid T gives "(T)-500-logo-贴纸", then shop short name, buyer
            // nick, province and the user's Tb value are appended with dashes.
            for (int i = 0; i < splitItems.Length; i++)
            {
                string splitItem = splitItems[i];
                if (i == 3)
                {
                    continue;
                }
                if (i >= 4)
                {
                    otherMemo += splitItem;
                }
                else
                {
                    tid_memo += splitItem;
                }
                if (i < splitItems.Length - 2)
                {
                    tid_memo += "-";
                }
            }
            string shop = getShopSNameByName(father.seller_nick);
            tid_memo = tid_memo + "-" + shop;
            // Masked buyer nicks, which contain '*', are left out of the memo.
            if (father.buyer_nick.IndexOf("*") < 0)
            {
                tid_memo = tid_memo + "-" + father.buyer_nick;
            }

            tid_memo = tid_memo + "-" + father.receiver_state;
            if (usr != null)
            {
                tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
            }
            // Multi-part cells end with "-[C{total}+{index}]", for example "-[C3+1]" for the first
            // of three parts.
            if (isMulty)
            {
                tid_memo = tid_memo + "-[C" + totalCount.ToString() + "+" + orderIndex.ToString() + "]";
            }
            // Shipping and urgency keywords set IsSF (2 for 到付, 1 for 寄付) and IsUrgency. Each flag
            // is logged and its keyword appended to the memo once.
            if (itemMemo.IndexOf("顺丰到付") != -1)
            {
                if (tid_memo.IndexOf("顺丰到付") == -1) tid_memo += "-顺丰到付";
                tradeCell.IsSF = 2;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰到付", tradeCell.OrderState);
            }
            else if (itemMemo.IndexOf("顺丰寄付") != -1)
            {
                if (tid_memo.IndexOf("顺丰寄付") == -1) tid_memo += "-顺丰寄付";
                tradeCell.IsSF = 1;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰寄付", tradeCell.OrderState);
            }
            if (itemMemo.IndexOf("加急") != -1)
            {
                if (tid_memo.IndexOf("加急") == -1) tid_memo += "-加急";
                tradeCell.IsUrgency = true;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "加急", tradeCell.OrderState);
            }
            tradeCell.seller_memo = tid_memo;
            tradeCell.OtherMemo = otherMemo;
            tradeCell.pay_time = father.pay_time;
            // 此订单是查单时子单已满
            if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
            {
                // 该订单已被排设计 不需要下一步动作 do nothing
            }
            else
            {
                // Unless the memo says 老客户 or 老顾客, the flag is reset before purchase history
                // decides. A positive isOldAndInsertCustomerInfo result sets it to 1, and a result
                // of 2 also sets IsOldCustomerMore.
                if (itemMemo.IndexOf("老客户") == -1 && itemMemo.IndexOf("老顾客") == -1)
                {
                    tradeCell.IsOldCustomer = 0;
                }
                int isold = isOldAndInsertCustomerInfo(father, tradeCell);
                if (isold > 0)
                {
                    tradeCell.IsOldCustomer = 1;
                    if (isold == 2)
                        tradeCell.IsOldCustomerMore = 1;
                    // Old-customer dispatch between 8:00 and 16:59: a shop found in one of three
                    // configured comma lists goes straight to that list's designer in Producte.
                    // Otherwise the configured old-customer user takes it, if that user's pemShop
                    // contains the shop and the user is on duty. Surrounding commas keep shop 1
                    // from matching 11.
                    int hour = DateTime.Now.Hour;
                    int oldcusid = Convert.ToInt32(webConfig.PlaceOldCusId);
                    if (webConfig.OldCusPartShopId.IndexOf("," + tradeCell.ShopId.ToString() + ",") >= 0 && hour >= 8 && hour < 17)
                    {
                        oldcusid = Convert.ToInt32(webConfig.OldCusPartShopDesigner1);
                        tradeCell.OrderState = Convert.ToInt32(OrderState.Producte); ;
                        tradeCell.DesignUserId = oldcusid;
                        tradeCell.WaitDesignTime = DateTime.Now;
                    }
                    else if (webConfig.OldCusPart1ShopId.IndexOf("," + tradeCell.ShopId.ToString() + ",") >= 0 && hour >= 8 && hour < 17)
                    {
                        oldcusid = Convert.ToInt32(webConfig.OldCusPartShopDesigner);
                        tradeCell.OrderState = Convert.ToInt32(OrderState.Producte); ;
                        tradeCell.DesignUserId = oldcusid;
                        tradeCell.WaitDesignTime = DateTime.Now;
                    }
                    else if (webConfig.OldCusPart2ShopId.IndexOf("," + tradeCell.ShopId.ToString() + ",") >= 0 && hour >= 8 && hour < 17)
                    {
                        oldcusid = Convert.ToInt32(webConfig.OldCusPartShopDesigner2);
                        tradeCell.OrderState = Convert.ToInt32(OrderState.Producte); ;
                        tradeCell.DesignUserId = oldcusid;
                        tradeCell.WaitDesignTime = DateTime.Now;
                    }
                    else
                    {
                        CeErpUser OldUser = ComBase<CeErpUser>.Get(oldcusid);
                        if (OldUser != null && ("," + OldUser.pemShop + ",").IndexOf("," + tradeCell.ShopId.ToString() + ",") > -1 && OldUser.Person.OnDuty == 1)
                        {
                            tradeCell.OrderState = Convert.ToInt32(OrderState.Producte);
                            tradeCell.DesignUserId = oldcusid;
                            tradeCell.WaitDesignTime = DateTime.Now;
                        }
                    }
                }
            }

            // 对于logo单不用考虑子订单
            if (isFirst)
            {
                // A new cell stamps the trade's create_time and saves the trade, then creates the
                // cell and its extend record. An existing cell is only updated.
                father.create_time = DateTime.Now;
                father.Update();
                tradeCell.Create();
                CeErpTradeCellExtend.createInfo(tradeCell.ctid, (int)originType.yuanType, (int)orderType.oldType);
            }
            else
            {
                tradeCell.Update();
            }
            // Sukura data is recorded after either save, followed by a log entry carrying the
            // final memo and state.
            CeErpSukuraData.createInfo(tradeCell.ctid, 1);
            LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "logo推送生成" + tradeCell.seller_memo,tradeCell.OrderState);
        }

        /// <summary>
        /// 电子稿格式推送生成处理
        /// </summary>
        /// <param name="itemMemo"></param>
        /// <param name="tid"></param>
        public static void createDianziCell(bool isMulity, int orderIndex, string itemMemo, CeErpTrade father, ref decimal hePrice, int totalCount)
        {
            // Electronic-draft variant of the logo builder. The product comes from element 1 by
            // name, isDianziOrder ends as 1 and OrderSn is not set. Every element except the
            // account goes into the memo, so otherMemo stays empty.
            if (itemMemo.Length <= 0)
                return;
            string tid = "";
            string soTag = "";
            if (isMulity && itemMemo.Length > 2)
            {
                tid = "C" + orderIndex.ToString() + "_" + father.tid;
                soTag = "C" + orderIndex.ToString();

            }
            else
            {
                if (itemMemo.Length > 2)
                    tid = father.tid;
            }
            CeErpTradeCell tradeCell = null;
            tradeCell = CeErpTradeCell.GetByCtid(tid);
            bool isFirst = false;
            if (tradeCell == null)
            {
                tradeCell = new CeErpTradeCell();
                isFirst = true;
            }
            tradeCell.ctid = tid;
            tradeCell.tid = father.tid;
            tradeCell.SplitTag = soTag;
            if (tradeCell.ShopId == 0)
            {
                CeErpShop shopObj = CeErpShop.GetShopIdByName(father.seller_nick);
                int ShopId = 0;
                if (shopObj != null)
                {
                    ShopId = shopObj.ID;
                }
                tradeCell.ShopId = ShopId;
            }
            if (tradeCell.IsSample == 1 || tradeCell.IsSample == 2)
            {
                tradeCell.IsSample = 0;
                tradeCell.ptid = "";
            }
            if (tradeCell.isDianziOrder == 1)
            {
                tradeCell.isDianziOrder = 0;
            }
            string[] splitItems = itemMemo.Split('-');
            if (splitItems.Length < 4)
                return;
            string pInt = splitItems[0];
            string pName = splitItems[1];
            string taobaoAcc = splitItems[3];
            DataRow usr = getUserInfoByAccount(taobaoAcc);
            if (usr != null)
            {
                tradeCell.CustomerUserId = Convert.ToInt32(usr["ID"]);
            }
            // HaveDesign is set only while the cell is below Producte and has no designer, whether
            // or not the account was found.
            if (tradeCell.OrderState < (int)OrderState.Producte && tradeCell.DesignUserId == 0)
            {
                // 设计师还未排到该订单
                tradeCell.OrderState = (int)OrderState.HaveDesign;
            }
            tradeCell.ProductId = getProductIdByName(pName);
            if (tradeCell.ProductId == 0)
            {
                return;
            }
            tradeCell.ProductCount = pInt;
            // Set after the reset above, so a rebuilt electronic-draft cell keeps the flag.
            tradeCell.isDianziOrder = 1;
            tradeCell.pay_time = father.pay_time;
            if (isMulity)
            {
                try
                {
                    string payCount = splitItems[4];
                    if (payCount.IndexOf("元") != -1)
                    {
                        payCount = payCount.Replace("元", "");
                    }
                    tradeCell.payment = Convert.ToDouble(payCount);
                    hePrice -= Convert.ToDecimal(payCount);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                tradeCell.payment = Convert.ToDouble(father.payment);
                tradeCell.AfterSalePayment = Convert.ToDouble(father.payment);
            }
            // Here the memo starts with the parent tid rather than the cell key. A dash follows
            // element i while i < length − 2, so the later elements, price included, are joined
            // directly.
            var tid_memo = "(" + tradeCell.tid + ")-";
            string otherMemo = "";
            for (int i = 0; i < splitItems.Length; i++)
            {
                string splitItem = splitItems[i];
                if (i == 3)
                {
                    continue;
                }
                tid_memo += splitItem;
                if (i < splitItems.Length - 2)
                {
                    tid_memo += "-";
                }
            }
            string shop = getShopSNameByName(father.seller_nick);
            tid_memo = tid_memo + "-" + shop;

            if (father.buyer_nick.IndexOf("*") < 0)
            {
                tid_memo = tid_memo + "-" + father.buyer_nick;
            }

            tid_memo = tid_memo + "-" + father.receiver_state;
            if (usr != null)
            {
                tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
            }
            if (isMulity)
            {
                tid_memo = tid_memo + "-[C" + totalCount.ToString() + "+" + orderIndex.ToString() + "]";
            }
            tradeCell.seller_memo = tid_memo;
            tradeCell.OtherMemo = otherMemo;
            // 此订单是查单时子单已满
            if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
            {
                // 该订单已被排设计 不需要下一步动作 do nothing
            }
            else
            {
                tradeCell.IsOldCustomer = 0;
                // Old customers are offered to the configured old-customer user through
                // dealOldCustomerEntityAuto.
                int isold = isOldAndInsertCustomerInfo(father, tradeCell);
                if (isold > 0)
                {
                    tradeCell.IsOldCustomer = 1;
                    if (isold == 2)
                        tradeCell.IsOldCustomerMore = 1;
                    // 自动派单模式
                    dealOldCustomerEntityAuto(ref tradeCell);
                }
            }
            // No extend record is created here, unlike the other builders.
            if (isFirst)
            {
                father.create_time = DateTime.Now;
                father.Update();
                tradeCell.Create();
            }
            else
            {
                tradeCell.Update();
            }
            CeErpSukuraData.createInfo(tradeCell.ctid, 1);
            LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "电子稿推送生成" + tradeCell.seller_memo,tradeCell.OrderState);

        }

        /// <summary>
        /// 寄样格式推送生成处理
        /// </summary>
        /// <param name="isMulty"></param>
        /// <param name="orderIndex"></param>
        /// <param name="itemMemo"></param>
        /// <param name="father"></param>
        /// <param name="hePrice"></param>
        /// <param name="totalCount"></param>
        public static void createDemoCell(bool isMulty, int orderIndex, string itemMemo, CeErpTrade father, ref decimal hePrice, int totalCount)
        {
            // Sample (寄样) cells set IsSample 3 and the sample supplier unconditionally. A known
            // account moves the cell to Complete unless it is already further. The layout follows
            // the logo builder: name at 1, account at 3, and price at 4 in multi-part memos.
            if (itemMemo.Length <= 0)
                return;
            string tid = "";
            string soTag = "";
            if (isMulty && itemMemo.Length > 2)
            {
                tid = "C" + orderIndex.ToString() + "_" + father.tid;
                soTag = "C" + orderIndex.ToString();

            }
            else
            {
                if (itemMemo.Length > 2)
                    tid = father.tid;
            }
            CeErpTradeCell tradeCell = null;
            tradeCell = CeErpTradeCell.GetByCtid(tid);
            bool isFirst = false;
            if (tradeCell == null)
            {
                tradeCell = new CeErpTradeCell();
                isFirst = true;
            }
            tradeCell.ctid = tid;
            tradeCell.OrderSn = tid;
            tradeCell.tid = father.tid;
            tradeCell.SplitTag = soTag;
            if (tradeCell.ShopId == 0)
            {
                CeErpShop shopObj = CeErpShop.GetShopIdByName(father.seller_nick);
                int ShopId = 0;
                if (shopObj != null)
                {
                    ShopId = shopObj.ID;
                }
                tradeCell.ShopId = ShopId;
            }
            tradeCell.IsSample = 3;
            tradeCell.SupplierId = Convert.ToInt32(webConfig.SampleOrderSupplier);
            if (tradeCell.isDianziOrder == 1)
            {
                tradeCell.isDianziOrder = 0;
            }
            string[] splitItems = itemMemo.Split('-');
            // Three or fewer elements save nothing.
            if (splitItems.Length <= 3)
                return;
            string pName = splitItems[1];
            string taobaoAcc = splitItems[3];
            DataRow usr = getUserInfoByAccount(taobaoAcc);
            if (usr != null)
            {
                tradeCell.CustomerUserId = Convert.ToInt32(usr["ID"]);
                if (tradeCell.OrderState > (int)OrderState.Complete)
                {
                }
                else
                {
                    tradeCell.OrderState = (int)OrderState.Complete;
                }
            }
            tradeCell.ProductId = getProductIdByName(pName);
            if (tradeCell.ProductId == 0)
            {
                return;
            }
            if (isMulty)
            {
                try
                {
                    string payCount = splitItems[4];
                    if (payCount.IndexOf("元") != -1)
                    {
                        payCount = payCount.Replace("元", "");
                    }
                    tradeCell.payment = Convert.ToDouble(payCount);
                    hePrice -= Convert.ToDecimal(payCount);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                tradeCell.payment = Convert.ToDouble(father.payment);
                tradeCell.AfterSalePayment = Convert.ToDouble(father.payment);
            }
            var tid_memo = "(" + tradeCell.OrderSn + ")-";

            string otherMemo = "";
            List<string> cur = new List<string>();
            // The memo joins every element except the account and, in multi-part memos, the price.
            // Example: "1-样品-纸-acc-20元" as part 2 of 3 for T gives "(C2_T)-1-样品-纸" followed by
            // shop, nick, province, Tb and "-[C3+2]".
            for (int i = 0; i < splitItems.Length; i++)
            {
                string splitItem = splitItems[i];
                if (i == 3)
                {
                    continue;
                }
                if (isMulty && i == 4)
                {
                    continue;
                }
                cur.Add(splitItem);
            }
            tid_memo += string.Join("-", cur);
            string shop = getShopSNameByName(father.seller_nick);
            tid_memo = tid_memo + "-" + shop;
            if (father.buyer_nick.IndexOf("*") < 0)
            {
                tid_memo = tid_memo + "-" + father.buyer_nick;
            }
            tid_memo = tid_memo + "-" + father.receiver_state;
            if (usr != null)
            {
                tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
            }
            if (isMulty)
            {
                tid_memo = tid_memo + "-[C" + totalCount.ToString() + "+" + orderIndex.ToString() + "]";
            }
            if (itemMemo.IndexOf("顺丰到付") != -1)
            {
                if (tid_memo.IndexOf("顺丰到付") == -1) tid_memo += "-顺丰到付";
                tradeCell.IsSF = 2;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰到付", tradeCell.OrderState);
            }
            else if (itemMemo.IndexOf("顺丰寄付") != -1)
            {
                if (tid_memo.IndexOf("顺丰寄付") == -1) tid_memo += "-顺丰寄付";
                tradeCell.IsSF = 1;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰寄付", tradeCell.OrderState);
            }
            if (itemMemo.IndexOf("加急") != -1)
            {
                if (tid_memo.IndexOf("加急") == -1) tid_memo += "-加急";
                tradeCell.IsUrgency = true;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "加急", tradeCell.OrderState);
            }
            tradeCell.seller_memo = tid_memo;
            tradeCell.OtherMemo = otherMemo;
            tradeCell.pay_time = father.pay_time;
            // All design and placing times are stamped now, because a sample cell skips design.
            tradeCell.FinishDesignTime = new DateTime?(DateTime.Now);
            tradeCell.StartDesignTime = new DateTime?(DateTime.Now);
            tradeCell.WaitDesignTime = new DateTime?(DateTime.Now);
            tradeCell.FinishPlaceTime = new DateTime?(DateTime.Now);
            tradeCell.IsOldCustomer = 0;
            int isold = isOldAndInsertCustomerInfo(father, tradeCell);
            if (isold > 0)
            {
                tradeCell.IsOldCustomer = 1;
                if (isold == 2)
                {
                    tradeCell.IsOldCustomer = 1;
                    tradeCell.IsOldCustomerMore = 1;
                }
            }
            if (isFirst)
            {
                father.create_time = DateTime.Now;
                father.Update();
                tradeCell.Create();
                CeErpTradeCellExtend.createInfo(tradeCell.ctid, (int)originType.yuanType, (int)orderType.oldType);
            }
            else
            {
                tradeCell.Update();
            }
            CeErpSukuraData.createInfo(tradeCell.ctid, 1);
            LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "寄样推送生成" + tradeCell.seller_memo, tradeCell.OrderState);
        }

        /// <summary>
        /// 礼物格式推送生成处理
        /// </summary>
        /// <param name="isMulty"></param>
        /// <param name="orderIndex"></param>
        /// <param name="itemMemo"></param>
        /// <param name="father"></param>
        public static void createSmallGiftCell(bool isMulty, int orderIndex, string itemMemo, CeErpTrade father, ref decimal hePrice, int totalCount)
        {
            // Gift cells: the layout is name-account, followed by a price in multi-part memos. A
            // cell already past Complete is left as it is.
            if (itemMemo.Length <= 0)
                return;
            string tid = "";
            string soTag = "";
            if (isMulty && itemMemo.Length > 2)
            {
                tid = "C" + orderIndex.ToString() + "_" + father.tid;
                soTag = "C" + orderIndex.ToString();

            }
            else
            {
                if (itemMemo.Length > 2)
                    tid = father.tid;
            }
            CeErpTradeCell tradeCell = null;
            tradeCell = CeErpTradeCell.GetByCtid(tid);
            bool isFirst = false;
            if (tradeCell == null)
            {
                tradeCell = new CeErpTradeCell();
                isFirst = true;
            }
            // Returns before any field changes, so a gift cell in a later stage is not rebuilt.
            if (tradeCell.OrderState > (int)OrderState.Complete) return;
            if (tradeCell.ShopId == 0)
            {
                CeErpShop ShopId = CeErpShop.GetShopIdByName(father.seller_nick);
                int ShopIds = 0;
                if (ShopId != null)
                {
                    ShopIds = ShopId.ID;
                }
                tradeCell.ShopId = ShopIds;
            }
            if (tradeCell.IsSample == 1 || tradeCell.IsSample == 2)
            {
                tradeCell.IsSample = 0;
                tradeCell.ptid = "";
            }
            if (tradeCell.isDianziOrder == 1)
            {
                tradeCell.isDianziOrder = 0;
            }
            tradeCell.ctid = tid;
            tradeCell.OrderSn = tid;
            tradeCell.tid = father.tid;
            tradeCell.SplitTag = soTag;
            string[] splitItems = itemMemo.Split('-');
            if (splitItems.Length < 2)
                return;
            // Memos mentioning 插牌 or 插排 are not treated as gifts, and nothing is saved.
            if (itemMemo.Contains("插牌") || itemMemo.Contains("插排")) return;//插牌不能硬算为礼物
            string pName = splitItems[0];
            string taobaoAcc = splitItems[1];
            DataRow usr = getUserInfoByAccount(taobaoAcc);
            if (usr != null)
            {
                tradeCell.CustomerUserId = Convert.ToInt32(usr["ID"]);
            }
            // Every gift cell saved here is in stock, marked IsGift, placed at the trade's pay
            // time with the sample supplier, and not flagged as an old customer.
            tradeCell.IsOldCustomer = 0;
            tradeCell.SupplierId = Convert.ToInt32(webConfig.SampleOrderSupplier);
            tradeCell.IsXianHuo = 1;
            tradeCell.IsGift = 1;
            tradeCell.FinishPlaceTime = father.pay_time;
            if (tradeCell.OrderState < (int)OrderState.Complete)//出于防止单品订单判重后顾客的备注没有更改，这时系统会重置为正常状态，不该重置礼物为下单部
            {
                tradeCell.OrderState = (int)OrderState.Complete;
            }
            if (isMulty)
            {
                try
                {
                    // The price is element 2 here, not 4.
                    string payCount = splitItems[2];
                    if (payCount.IndexOf("元") != -1)
                    {
                        payCount = payCount.Replace("元", "");
                    }
                    tradeCell.payment = Convert.ToDouble(payCount);
                    hePrice -= Convert.ToDecimal(payCount);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                tradeCell.payment = Convert.ToDouble(father.payment);
                tradeCell.AfterSalePayment = Convert.ToDouble(father.payment);
            }
            var tid_memo = "(" + tradeCell.OrderSn + ")-";
            string otherMemo = "";
            // The memo drops the account and puts a dash after each kept element except the last.
            // The shop short name follows with no separator, and the buyer nick is added even when
            // masked. Example: "小熊-acc" for tid T and shop S gives "(T)-小熊-S-nick-state".
            for (int i = 0; i < splitItems.Length; i++)
            {
                string splitItem = splitItems[i];
                if (i == 1)
                {
                    continue;
                }
                tid_memo += splitItem;
                if (i < splitItems.Length - 1)
                {
                    tid_memo += "-";
                }
            }
            string shop = getShopSNameByName(father.seller_nick);
            tid_memo += shop;
            tid_memo = tid_memo + "-" + father.buyer_nick;

            tid_memo = tid_memo + "-" + father.receiver_state;
            if (usr != null)
            {
                tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
            }
            if (isMulty)
            {
                tid_memo = tid_memo + "-[C" + totalCount.ToString() + "+" + orderIndex.ToString() + "]";
            }
            if (tid_memo.IndexOf("现货") != -1)//如果礼物单是现货，清理掉重复的字符“礼物”
            {
                tid_memo = tid_memo.Replace("礼物", "");
            }
            // Unlike the logo builder, these markers are appended without checking whether the
            // memo already has them.
            if (itemMemo.IndexOf("顺丰到付") != -1)
            {
                tid_memo += "-顺丰到付";
                tradeCell.IsSF = 2;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰到付", tradeCell.OrderState);
            }
            else if (itemMemo.IndexOf("顺丰寄付") != -1)
            {
                tid_memo += "-顺丰寄付";
                tradeCell.IsSF = 1;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰寄付", tradeCell.OrderState);
            }
            if (itemMemo.IndexOf("加急") != -1)
            {
                tid_memo += "-加急";
                tradeCell.IsUrgency = true;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "加急", tradeCell.OrderState);
            }
            tradeCell.seller_memo = tid_memo;
            tradeCell.OtherMemo = otherMemo;
            tradeCell.pay_time = father.pay_time;
            if (isFirst)
            {
                father.create_time = DateTime.Now;
                father.Update();
                tradeCell.Create();
                CeErpTradeCellExtend.createInfo(tradeCell.ctid, (int)originType.yuanType, (int)orderType.oldType);
            }
            else
            {
                tradeCell.Update();
            }
            CeErpSukuraData.createInfo(tradeCell.ctid, 1);
            LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "礼物推送生成" + tradeCell.seller_memo,tradeCell.OrderState);

        }

        /// <summary>
        /// 合包格式推送生成信息
        /// </summary>
        /// <param name="orderIndex"></param>
        /// <param name="itemMemo"></param>
        /// <param name="father"></param>
        /// <param name="hePrice"></param>
        public static void createHebaoCell(bool isMulity, int orderIndex, string itemMemo, CeErpTrade father, decimal hePrice = 0)
        {
            // Combined (合包) cell: the first comma part describes the main product and fixes kind,
            // material, size, count, craft and account, while further parts only append their
            // values. The key is "C{index}_{tid}" only for a multi-part memo with orderIndex above
            // 1; otherwise it is the tid.
            if (itemMemo.Length <= 0)
                return;
            string[] commaItems = itemMemo.Split(',');
            string pWhole = commaItems[0];
            //多单时合包用C+序号作为key
            string tid = "";
            string soTag = "";
            if (isMulity && orderIndex > 1 && itemMemo.Length > 2)
            {
                tid = "C" + orderIndex.ToString() + "_" + father.tid;
                soTag = "C" + orderIndex.ToString() + "+" + orderIndex.ToString();
            }
            else
            {
                if (itemMemo.Length > 2)
                    tid = father.tid;
            }
            CeErpTradeCell tradeCell = CeErpTradeCell.GetByCtid(tid);
            // isFirst is true when the cell already exists, which leads to Update. False means a
            // new cell, which is created at the end.
            bool isFirst = true;
            if (tradeCell == null)
            {
                tradeCell = new CeErpTradeCell();
                isFirst = false;
            }
            if (tradeCell.ShopId == 0)
            {
                CeErpShop ShopId = CeErpShop.GetShopIdByName(father.seller_nick);
                int ShopIds = 0;
                if (ShopId != null)
                {
                    ShopIds = ShopId.ID;
                }
                tradeCell.ShopId = ShopIds;
            }
            if (tradeCell.IsSample == 1 || tradeCell.IsSample == 2)
            {
                tradeCell.IsSample = 0;
                tradeCell.ptid = "";
            }
            if (tradeCell.isDianziOrder == 1)
            {
                tradeCell.isDianziOrder = 0;
            }
            tradeCell.ctid = tid;
            tradeCell.OrderSn = tid;
            tradeCell.tid = father.tid;
            tradeCell.SplitTag = soTag;
            string[] splitItems = pWhole.Split('-');

            bool isXianHuo = false;
            // A leading 现货 element is shifted out in place with Array.Copy and Array.Resize. The
            // cell is then marked in stock and its memo starts with "现货-".
            if (splitItems[0] == "现货")
            {
                //消去第一个现货
                Array.Copy(splitItems, 1, splitItems, 0, splitItems.Length - 1);
                Array.Resize(ref splitItems, splitItems.Length - 1);
                isXianHuo = true;
            }

            // At least six elements must remain or nothing is saved: 0 size, 1 count, 2 and 3 kind
            // and material, 4 craft, 5 account, and an optional 6 maker.
            if (splitItems.Length < 6)
                return;
            string pInt = splitItems[0];
            string pCount = splitItems[1];
            bool isBuGan = false;
            string pkind = "";
            string pProduct = "";
            string pTech = "";
            string pZaizi = "";
            pWhole = pWhole.Replace("PVC", "pvc");
            // For 不干胶, PVC cards or 海报 (without 礼物), elements 2 and 3 swap roles. Example:
            // "10x10-100-铜版纸-不干胶-覆膜-acc" gives kind 不干胶 and material 铜版纸. PVC is lowercased just
            // before, so both spellings match the card test.
            if ((splitItems[3] == "不干胶" || pWhole.IndexOf("PVC卡片") != -1 || pWhole.IndexOf("pvc卡片") != -1 || pWhole.IndexOf("海报") != -1) && pWhole.IndexOf("礼物") == -1)
            {
                isBuGan = true;
                pkind = splitItems[3];
                pProduct = splitItems[2];
            }
            else
            {
                pkind = splitItems[2];
                pProduct = splitItems[3];
            }
            pZaizi = splitItems[5];
            pTech = splitItems[4];
            tradeCell.ProductId = getProductIdByName(pkind);
            if (tradeCell.ProductId == 0)
            {
                return;
            }
            // A multi-part caller passes the leftover hePrice. When it is 0, as on the single-合包
            // path, the full trade payment is used.
            if (isMulity && hePrice != 0)
            {
                tradeCell.payment = Convert.ToDouble(hePrice);
            }
            else
            {
                tradeCell.payment = father.payment;
            }

            DataRow usr = getUserInfoByAccount(pZaizi);
            if (usr != null)
            {
                tradeCell.CustomerUserId = Convert.ToInt32(usr["ID"]);
                // 此订单是查单时子单已满
                if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                {
                    // 该订单已被排设计 不需要下一步动作 do nothing
                }
                else
                {
                    // Sets HaveDesign, or the shop's audit state, and then Producte if a designer
                    // is already set.
                    tradeCell.OrderState = (int)OrderState.HaveDesign;
                    if (tradeCell.ShopId != 0)
                    {
                        tradeCell.OrderState = orderAudit(tradeCell.ShopId);
                    }
                    if (tradeCell.DesignUserId > 0)
                    {
                        tradeCell.OrderState = (int)OrderState.Producte;
                    }
                }
            }
            // For memos marked 老客户/老顾客: with 改稿 and a positive payment, the cell may go back to
            // the previous designer through dealOldCustomerEntityTag. Without 改稿 it goes straight
            // to the configured placing designer in Producte.
            if (itemMemo.IndexOf("老客户") != -1 || itemMemo.IndexOf("老顾客") != -1)
            {
                tradeCell.IsOldCustomer = 1;
                if (itemMemo.IndexOf("改稿") != -1)
                {
                    if (tradeCell.payment > 0)
                    {
                        // 此订单是查单时子单已满
                        if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                        {
                            // 该订单已被排设计 不需要下一步动作 do nothing
                        }
                        else
                        {
                            dealOldCustomerEntityTag(ref tradeCell, father);
                        }
                    }
                }
                else
                {
                    tradeCell.OrderState = (int)OrderState.Producte;
                    tradeCell.DesignUserId = Convert.ToInt32(webConfig.PlaceDesigner_id);
                    tradeCell.WaitDesignTime = DateTime.Now;
                    LogHelper.addLog(tradeCell.ctid, 0, "老客户单指派到下单部", tradeCell.OrderState);
                }
            }
            tradeCell.Material = pProduct;
            tradeCell.ProductSize = pInt;
            tradeCell.ProductCount = pCount;
            tradeCell.Craft = pTech;
            tradeCell.pay_time = father.pay_time;
            var tid_memo = "(" + tradeCell.OrderSn + ")-";
            if (isXianHuo)//如果包内有现货存在，则消去
            {
                tid_memo += "现货-";
                tradeCell.IsXianHuo = 1;
            }
            string otherMemo = "";
            // Each comma part is appended to the memo. Later parts with more than five elements
            // extend ProductSize, ProductCount, Material and Craft with comma-separated values, so
            // ProductSize can read "10x10,20x20".
            for (int kk = 0; kk < commaItems.Length; kk++)
            {
                string tempSmallItem = commaItems[kk];
                if (kk == 0 && tempSmallItem.IndexOf("海报") != -1)
                { tid_memo = ""; }
                string[] tempsItems = tempSmallItem.Split('-');

                if (tempsItems.Length > 5 && kk > 0)
                {
                    string pInt_temp = tempsItems[0];
                    string pCount_temp = tempsItems[1];
                    string pkind_temp = "";
                    string pProduct_temp = "";
                    string pTech_temp = "";
                    string pZaizi_temp = "";
                    if ((tempsItems[3] == "不干胶" || tempSmallItem.IndexOf("PVC卡片") != -1 || tempSmallItem.IndexOf("pvc卡片") != -1 || tempSmallItem.IndexOf("海报") != -1) && tempSmallItem.IndexOf("礼物") == -1)
                    {
                        pkind_temp = tempsItems[2];
                    }
                    else
                    {
                        pkind_temp = tempsItems[3];
                    }
                    pProduct_temp = tempsItems[4];

                    tradeCell.ProductSize = tradeCell.ProductSize + "," + pInt_temp;
                    tradeCell.ProductCount = tradeCell.ProductCount + "," + pCount_temp;
                    tradeCell.Material = tradeCell.Material + "," + pkind_temp;
                    tradeCell.Craft = tradeCell.Craft + "," + pProduct_temp;
                }

                // Element 6 is the maker. Brackets of both widths are stripped for MakeSupplier,
                // and it is written as "(maker)-" into the memo.
                if (tempsItems.Length >= 7)
                {
                    tempsItems[6] = tempsItems[6].Replace("(", "");
                    tempsItems[6] = tempsItems[6].Replace(")", "");
                    tempsItems[6] = tempsItems[6].Replace("（", "");
                    tempsItems[6] = tempsItems[6].Replace("）", "");
                    tradeCell.MakeSupplier = tempsItems[6];
                    tempsItems[6] = "(" + tempsItems[6] + ")";
                    tid_memo += tempsItems[6];
                    tid_memo += "-";
                }

                //海报在上面不对称，需要特殊处理
                if (tempSmallItem.IndexOf("海报") != -1)
                {
                    // Poster parts are written as kind+size-count(tid)-craft, and elements from 7
                    // on go to otherMemo. 5mmpvc posters get ProductId 8. A poster as the first
                    // part clears the "(ctid)-" prefix.
                    tid_memo += tempsItems[2];
                    tid_memo += tempsItems[0];
                    tid_memo += "-";

                    tid_memo += tempsItems[1];
                    tid_memo += "(";
                    tid_memo += father.tid;
                    tid_memo += ")";
                    tid_memo += "-";

                    tid_memo += tempsItems[4];
                    if (tempsItems.Length > 7)
                    {
                        for (int i = 7; i < tempsItems.Length; i++)
                        {
                            otherMemo += tempsItems[i];
                            otherMemo += "-";
                        }
                    }
                    //轻卡海报需要添加产品ID
                    if (tempSmallItem.IndexOf("5mmpvc") != -1)
                    {
                        tradeCell.ProductId = 8;
                    }
                }
                else
                {
                    // For other parts, element 5 (the account) is skipped only in multi-part
                    // memos, 6 is skipped because it was written above, and 7 onward go to
                    // otherMemo. No dash follows elements 2 and 3. Example: single
                    // "10x10-100-铜版纸-不干胶-覆膜-acc" gives "10x10-100-铜版纸不干胶覆膜-acc-".
                    for (int i = 0; i < tempsItems.Length; i++)
                    {
                        if (isMulity && i == 5)
                        {
                            continue;
                        }
                        if (i >= 7)
                        {
                            otherMemo += tempsItems[i];
                            if (i < tempsItems.Length - 2 && i != 2 && i != 3)
                            {
                                otherMemo += "-";
                            }
                        }
                        else
                        {
                            if (i == 6)
                            {
                                continue;
                            }
                            tid_memo += tempsItems[i];
                            if (i != 2 && i != 3)
                            {
                                tid_memo += "-";
                            }
                        }
                    }
                }
                // Parts are separated by a full-width comma in the memo and by an ASCII comma in
                // otherMemo.
                if (commaItems.Length > (kk + 1))
                {
                    tid_memo += "，";
                    otherMemo += ",";
                }
            }
            string shopName = getShopSNameByName(father.seller_nick);
            tid_memo += shopName;
            if (father.buyer_nick.IndexOf("*") < 0)
            {
                tid_memo = tid_memo + "-" + father.buyer_nick;
            }

            tid_memo = tid_memo + "-" + father.receiver_state;
            if (usr != null)
            {
                tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
            }
            if (orderIndex > 1 & isMulity)
            {
                tid_memo = tid_memo + "-[C" + orderIndex.ToString() + "+" + orderIndex.ToString() + "]";
            }
            if (itemMemo.IndexOf("顺丰到付") != -1)
            {
                tradeCell.IsSF = 2;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰到付", tradeCell.OrderState);
            }
            else if (itemMemo.IndexOf("顺丰寄付") != -1)
            {
                tradeCell.IsSF = 1;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰寄付", tradeCell.OrderState);
            }
            if (itemMemo.IndexOf("加急") != -1)
            {
                tradeCell.IsUrgency = true;
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "加急", tradeCell.OrderState);
            }
            tradeCell.seller_memo = tid_memo;
            tradeCell.OtherMemo = otherMemo;
            // For old customers without 改稿, a date that commonHelper.getDateFromString finds in
            // otherMemo becomes OldCustomerTime. Convert.ToDateTime throws if that text is not a
            // date.
            if (tradeCell.IsOldCustomer == 1 && otherMemo.IndexOf("改稿") == -1)
            {
                string dateTemp = commonHelper.getDateFromString(otherMemo);
                if (dateTemp.Length > 0)
                {
                    tradeCell.OldCustomerTime = Convert.ToDateTime(dateTemp);
                }
            }
            // 此订单是查单时子单已满
            if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
            {
                // 该订单已被排设计 不需要下一步动作 do nothing
            }
            else
            {
                if (itemMemo.IndexOf("老客户") == -1 && itemMemo.IndexOf("老顾客") == -1)
                {
                    tradeCell.IsOldCustomer = 0;
                }
                int isold = isOldAndInsertCustomerInfo(father, tradeCell);
                if (isold > 0)
                {
                    tradeCell.IsOldCustomer = 1;
                    if (isold == 2)
                        tradeCell.IsOldCustomerMore = 1;
                    // 自动派单模式
                    dealOldCustomerEntityAuto(ref tradeCell);
                }
            }
            // In-stock cells of products 27, 52 or 1971 skip placing: they become Complete now
            // with a fixed supplier id.
            if ((tradeCell.ProductId == 27 || tradeCell.ProductId == 52) && tradeCell.IsXianHuo == 1)
            {
                //9535:协议不符合打印要求
                tradeCell.OrderState = (int)OrderState.Complete;
                tradeCell.FinishPlaceTime = DateTime.Now;
                tradeCell.SupplierId = 98;
            }
            //#9540:系统默认供应商 CE_ErpSupplierId=5
            if (tradeCell.ProductId == 1971 && tradeCell.IsXianHuo == 1)
            {
                tradeCell.OrderState = (int)OrderState.Complete;
                tradeCell.FinishPlaceTime = DateTime.Now;
                tradeCell.SupplierId = 5;
            }
            // New cells also stamp the trade's create_time and get an extend record. Sukura data
            // and a log entry follow in both cases.
            if (isFirst)
            {
                tradeCell.Update();
            }
            else
            {
                father.create_time = DateTime.Now; ;
                father.Update();
                tradeCell.Create();
                CeErpTradeCellExtend.createInfo(tradeCell.ctid, (int)originType.yuanType, (int)orderType.oldType);
            }

            CeErpSukuraData.createInfo(tradeCell.ctid, 1);
            LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "合包推送生成" + tradeCell.seller_memo, tradeCell.OrderState);

        }

        /// <summary>
        /// 非合包信息处理（普通推送里的额外分支）
        /// </summary>
        /// <param name="orderIndex"></param>
        /// <param name="itemMemo"></param>
        /// <param name="father"></param>
        /// <param name="hePrice"></param>
        public static void createNotHeBaoCell(bool isMulity, int orderIndex, string itemMemo, CeErpTrade father, ref decimal hePrice, int totalCount)
        {
            // General builder for one part: size-count-kind/material-craft-account, then a price
            // in multi-part memos, then an optional maker. The key and isFirst work as in
            // createHebaoCell, except that SplitTag is "C{total}+{index}".
            if (itemMemo.Length <= 0)
                return;
            string tid = "";
            string soTag = "";
            if (isMulity && itemMemo.Length > 2)
            {
                tid = "C" + orderIndex.ToString() + "_" + father.tid;
                soTag = "C" + totalCount.ToString() + "+" + orderIndex.ToString();

            }
            else
            {
                if (itemMemo.Length > 2)
                    tid = father.tid;
            }
            CeErpTradeCell tradeCell = CeErpTradeCell.GetByCtid(tid);
            bool isFirst = true;
            if (tradeCell == null)
            {
                tradeCell = new CeErpTradeCell();
                isFirst = false;
            }
            tradeCell.ctid = tid;
            tradeCell.OrderSn = tid;
            tradeCell.tid = father.tid;
            tradeCell.SplitTag = soTag;
            string[] splitItems = itemMemo.Split('-');

            bool isXianHuo = false;
            if (splitItems[0] == "现货")
            {
                isXianHuo = true;
                //消去第一个现货
                Array.Copy(splitItems, 1, splitItems, 0, splitItems.Length - 1);
                Array.Resize(ref splitItems, splitItems.Length - 1);
            }

            if (tradeCell.ShopId == 0)
            {
                CeErpShop ShopId = CeErpShop.GetShopIdByName(father.seller_nick);
                int ShopIds = 0;
                if (ShopId != null)
                {
                    ShopIds = ShopId.ID;
                }
                tradeCell.ShopId = ShopIds;
            }
            if (tradeCell.IsSample == 1 || tradeCell.IsSample == 2)
            {
                tradeCell.IsSample = 0;
                tradeCell.ptid = "";
            }
            if (tradeCell.isDianziOrder == 1)
            {
                tradeCell.isDianziOrder = 0;
            }
            // The in-stock flag is cleared first and set again only if this part starts with 现货.
            if (tradeCell.IsXianHuo == 1)
            {
                tradeCell.IsXianHuo = 0;
            }
            // A part of a multi-part memo with fewer than seven elements, which leaves no room for
            // a price, saves nothing. A single part needs six.
            if (isMulity && splitItems.Length < 7)
            {
                // 降级
            }
            else
            {
                if (splitItems.Length < 6)
                    return;
                string pInt = splitItems[0];
                string pCount = splitItems[1];
                bool isBuGan = false;
                string pkind = "";
                string pProduct = "";
                string pTech = "";
                string pZaizi = "";
                itemMemo = itemMemo.Replace("PVC", "pvc");
                // Element roles swap as in createHebaoCell, here for 不干胶, 电子稿, pvc卡片 or 海报.
                // itemMemo is lowercased for PVC just before the test.
                if ((splitItems[3] == "不干胶" || itemMemo.IndexOf("电子稿") != -1 || itemMemo.IndexOf("pvc卡片") != -1 || itemMemo.IndexOf("海报") != -1) && itemMemo.IndexOf("礼物") == -1)
                {
                    isBuGan = true;
                    pkind = splitItems[3];
                    pProduct = splitItems[2];
                }
                else
                {
                    pkind = splitItems[2];
                    pProduct = splitItems[3];
                }

                pZaizi = splitItems[5];
                pTech = splitItems[4];
                if (isMulity)
                {
                    try
                    {
                        // The price is element 6 in multi-part memos. A parse failure zeroes the
                        // payment and returns without saving, leaving hePrice unchanged, so the
                        // final sum check in createCellOrder sees the missing amount.
                        string payCount = splitItems[6];
                        if (payCount.IndexOf("元") != -1)
                        {
                            payCount = payCount.Replace("元", "");
                        }
                        tradeCell.payment = Convert.ToDouble(payCount);
                        hePrice -= Convert.ToDecimal(payCount);
                    }
                    catch (Exception)
                    {
                        // 推送信息解析错误，适配整单改价格的备注逻辑暂时修复下单问题
                        tradeCell.payment = 0.0;

                        return;
                    }
                    // The maker is element 7 in multi-part memos and element 6 otherwise.
                    if (splitItems.Length >= 8)
                    {
                        splitItems[7] = splitItems[7].Replace("(", "");
                        splitItems[7] = splitItems[7].Replace(")", "");
                        splitItems[7] = splitItems[7].Replace("（", "");
                        splitItems[7] = splitItems[7].Replace("）", "");
                        tradeCell.MakeSupplier = splitItems[7];
                        splitItems[7] = "(" + splitItems[7] + ")";
                    }
                }
                else
                {
                    tradeCell.payment = father.payment;
                    if (splitItems.Length >= 7)
                    {
                        splitItems[6] = splitItems[6].Replace("(", "");
                        splitItems[6] = splitItems[6].Replace(")", "");
                        splitItems[6] = splitItems[6].Replace("（", "");
                        splitItems[6] = splitItems[6].Replace("）", "");
                        tradeCell.MakeSupplier = splitItems[6];
                        splitItems[6] = "(" + splitItems[6] + ")";
                    }
                }
                tradeCell.ProductId = getProductIdByName(pkind);
                if (tradeCell.ProductId == 0)
                {
                    return;
                }
                DataRow usr = getUserInfoByAccount(pZaizi);
                if (usr != null)
                {
                    tradeCell.CustomerUserId = Convert.ToInt32(usr["ID"]);
                    // 此订单是查单时子单已满
                    if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                    {
                        // 该订单已被排设计 不需要下一步动作 do nothing
                    }
                    else
                    {
                        tradeCell.OrderState = (int)OrderState.HaveDesign;

                        if (tradeCell.ShopId != 0)
                        {
                            tradeCell.OrderState = orderAudit(tradeCell.ShopId);
                        }
                        if (tradeCell.DesignUserId > 0)
                        {
                            tradeCell.OrderState = (int)OrderState.Producte;
                        }
                    }

                }
                // Old-customer memos with 改稿 and a positive payment may return to the previous
                // designer through dealOldCustomerEntityTag.
                if (itemMemo.IndexOf("老客户") != -1 || itemMemo.IndexOf("老顾客") != -1)
                {
                    tradeCell.IsOldCustomer = 1;
                    // 改稿
                    if (itemMemo.IndexOf("改稿") != -1)
                    {
                        // 付款了就可以派单
                        if (tradeCell.payment > 0)
                        {
                            // 此订单是查单时子单已满
                            if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                            {
                                // 该订单已被排设计 不需要下一步动作 do nothing
                            }
                            else
                            {
                                dealOldCustomerEntityTag(ref tradeCell, father);
                            }
                        }
                    }
                    else
                    {
                        // 老客户单派给下单部
                        if (tradeCell.payment != 0)
                        {
                            // Old customers without 改稿 and with a non-zero payment get OrderState
                            // -1, the value orderAudit returns for audit. They are given the
                            // placing designer, with both waiting and placing times set to now.
                            tradeCell.OrderState = -1;
                            tradeCell.DesignUserId = Convert.ToInt32(webConfig.PlaceDesigner_id); ;
                            tradeCell.WaitDesignTime = DateTime.Now;
                            tradeCell.FinishPlaceTime = DateTime.Now;
                            LogHelper.addLog(tradeCell.ctid, 0, "老客户单指派到下单部" + tradeCell.DesignUserId.ToString(), tradeCell.OrderState);
                        }
                    }
                }
                // 铜板纸 is normalized to 铜版纸 before being stored as the material.
                if (pProduct.IndexOf("铜板纸") != -1)
                {
                    pProduct = pProduct.Replace("铜板纸", "铜版纸");
                }
                tradeCell.Material = pProduct;
                tradeCell.ProductSize = pInt;
                tradeCell.ProductCount = pCount;
                tradeCell.Craft = pTech;
                tradeCell.pay_time = father.pay_time;

                if (itemMemo.IndexOf("电子稿") != -1)
                {
                    tradeCell.isDianziOrder = 1;
                }
                // The in-stock hand bag kind 现货手提袋 goes straight to Complete.
                if (pkind == "现货手提袋")
                {
                    tradeCell.OrderState = (int)OrderState.Complete;
                    tradeCell.FinishPlaceTime = DateTime.Now;
                }
                var tid_memo = "(" + tradeCell.OrderSn + ")-";
                if (isXianHuo)
                {
                    tid_memo += "现货-";
                    tradeCell.IsXianHuo = 1;
                }
                string otherMemo = "";
                bool isOldCustomer = false;
                // The maker text comes right after the prefix. The loop then skips the account,
                // the price and the maker position, sends later elements to otherMemo, and omits
                // dashes after elements 2 and 3. Example: "10x10-100-铜版纸-纸卡-覆膜-acc-30元" as part 1
                // of 3 for T gives "(C1_T)-10x10-100-铜版纸纸卡覆膜-" plus shop, nick, province, Tb and
                // "-[C3+1]", with payment 30.
                if (splitItems.Length >= 7 && !isMulity)
                {
                    tid_memo += splitItems[6];
                    tid_memo += "-";
                }
                if (isMulity && splitItems.Length >= 8)
                {
                    tid_memo += splitItems[7];
                    tid_memo += "-";
                }
                for (int i = 0; i < splitItems.Length; i++)
                {
                    if ((isMulity && i == 6) || i == 5)
                    {
                        continue;
                    }
                    if ((i >= 7 && !isMulity) || (isMulity && i >= 8))
                    {
                        otherMemo += splitItems[i];
                        otherMemo += "-";
                    }
                    else
                    {
                        if ((i == 6 && !isMulity) || (isMulity && i == 7))
                        {
                            continue;
                        }
                        tid_memo += splitItems[i];
                        if (i != 2 && i != 3)
                        {
                            tid_memo += "-";
                        }
                    }
                }
                string shopName = getShopSNameByName(father.seller_nick);
                tid_memo += shopName;
                if (father.buyer_nick.IndexOf("*") < 0)
                {
                    tid_memo = tid_memo + "-" + father.buyer_nick;
                }

                tid_memo = tid_memo + "-" + father.receiver_state;
                if (usr != null)
                {
                    tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
                }
                if (itemMemo.IndexOf("顺丰到付") != -1)
                {
                    tradeCell.IsSF = 2;
                    LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰到付", tradeCell.OrderState);
                }
                else if (itemMemo.IndexOf("顺丰寄付") != -1)
                {
                    tradeCell.IsSF = 1;
                    LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰寄付", tradeCell.OrderState);
                }
                if (itemMemo.IndexOf("加急") != -1)
                {
                    tradeCell.IsUrgency = true;
                    LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "加急", tradeCell.OrderState);
                }
                if (isMulity)
                {
                    tid_memo = tid_memo + "-[C" + totalCount.ToString() + "+" + orderIndex.ToString() + "]";
                }
                tid_memo = tid_memo.Replace("\n", " ");
                tradeCell.seller_memo = tid_memo;
                tradeCell.OtherMemo = otherMemo;
                if (tradeCell.IsOldCustomer == 1 && otherMemo.IndexOf("改稿") == -1)
                {
                    string dateTemp = commonHelper.getDateFromString(otherMemo);
                    if (dateTemp.Length > 0)
                    {
                        tradeCell.OldCustomerTime = Convert.ToDateTime(dateTemp);
                    }
                }
                // 此订单是查单时子单已满
                if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                {
                    // 该订单已被排设计 不需要下一步动作 do nothing
                }
                else
                {
                    if (itemMemo.IndexOf("老客户") == -1 && itemMemo.IndexOf("老顾客") == -1)
                    {
                        tradeCell.IsOldCustomer = 0;
                    }
                    // Purchase history is recorded and auto-dispatch tried unless a designer
                    // already holds the cell past HaveDesign.
                    int isold = isOldAndInsertCustomerInfo(father, tradeCell);
                    if (isold > 0)
                    {
                        tradeCell.IsOldCustomer = 1;
                        if (isold == 2)
                            tradeCell.IsOldCustomerMore = 1;
                        // 自动派单模式
                        dealOldCustomerEntityAuto(ref tradeCell);
                    }
                }
                if ((tradeCell.ProductId == 27 || tradeCell.ProductId == 52) && tradeCell.IsXianHuo == 1)
                {
                    //9535:协议不符合打印要求
                    tradeCell.OrderState = (int)OrderState.Complete;
                    tradeCell.FinishPlaceTime = DateTime.Now;
                    tradeCell.SupplierId = 98;
                }
                //#9540:系统默认供应商 CE_ErpSupplierId=5
                if (tradeCell.ProductId == 1971 && tradeCell.IsXianHuo == 1)
                {
                    tradeCell.OrderState = (int)OrderState.Complete;
                    tradeCell.FinishPlaceTime = DateTime.Now;
                    tradeCell.SupplierId = 5;
                }
                if (isFirst)
                {
                    tradeCell.Update();
                }
                else
                {
                    father.create_time = DateTime.Now;
                    father.Update();
                    tradeCell.Create();
                    CeErpTradeCellExtend.createInfo(tradeCell.ctid, (int)originType.yuanType, (int)orderType.oldType);
                }
                CeErpSukuraData.createInfo(tradeCell.ctid, 1);
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "普通推送生成：" + tradeCell.seller_memo, tradeCell.OrderState);
            }

        }

        /// <summary>
        /// 标记改稿处理
        /// </summary>
        /// <param name="father"></param>
        public static void dealOldCustomerEntityTag(ref CeErpTradeCell entity, CeErpTrade father)
        {
            // Revision (改稿) routing applies only to product 43 or to shops in this fixed list;
            // otherwise the cell is left unchanged.
            int[] list = new int[] { 49, 67, 26, 45, 13, 68, 20, 17, 52, 21, 66, 63, 64 };
            if (entity.ProductId == 43 || list.Contains(entity.ShopId))
            {
                // getOldCusByBuyer gives the buyer's recent designer if still eligible, else 0. A
                // hit moves the cell to Producte with that designer and logs it.
                int cusid = getOldCusByBuyer(father.buyer_nick, entity.ShopId, entity.ProductId);
                if (cusid != 0)
                {
                    entity.DesignUserId = cusid;
                    entity.OrderState = Convert.ToInt32(OrderState.Producte);
                    entity.WaitDesignTime = DateTime.Now;
                    LogHelper.addLog(entity.ctid, 0, "老客户改稿指派给之前设计师", entity.OrderState);
                }
            }


        }
        /// <summary>
        /// 标记老客户自动派单
        /// </summary>
        /// <param name="entity"></param>
        public static void dealOldCustomerEntityAuto(ref CeErpTradeCell entity)
        {
            int hour = DateTime.Now.Hour;
            // The configured old-customer user takes the cell only if that user's pemShop list
            // contains the shop (matched with surrounding commas) and the linked person is on
            // duty. No time-of-day limit applies here.
            int oldcusid = Convert.ToInt32(webConfig.PlaceOldCusId);
            CeErpUser OldUser = ComBase<CeErpUser>.Get(oldcusid);
            if (OldUser != null && ("," + OldUser.pemShop + ",").IndexOf("," + entity.ShopId.ToString() + ",") > -1 && OldUser.Person.OnDuty == 1)
            {
                entity.OrderState = Convert.ToInt32(OrderState.Producte);
                entity.DesignUserId = oldcusid;
                entity.WaitDesignTime = DateTime.Now;
                LogHelper.addLog(entity.ctid, 0, "老客户单指派" + entity.DesignUserId.ToString(), entity.OrderState);
            }

        }

        /// <summary>
        /// 新拆分方法生成cell
        /// </summary>
        /// <param name="isMulty"></param>
        /// <param name="orderIndex"></param>
        /// <param name="itemMemo"></param>
        /// <param name="father"></param>
        public static void createNewSplitCell(bool isMulity, int orderIndex, string itemMemo, CeErpTrade father, double orderPrice, int totalCount)
        {
            // Builds one variant for createNewSplitFn. isFirst again means the cell exists, and no
            // OrderSn, extend record or sukura data is written. The payment is set only for
            // multi-part calls, which is how createNewSplitFn always calls this method.
            if (itemMemo.Length <= 0)
                return;
            string tid = "";
            string soTag = "";
            if (isMulity && itemMemo.Length > 2)
            {
                tid = "C" + orderIndex.ToString() + "_" + father.tid;
                soTag = "C" + orderIndex.ToString();

            }
            else
            {
                if (itemMemo.Length > 2)
                    tid = father.tid;
            }
            CeErpTradeCell tradeCell = CeErpTradeCell.GetByCtid(tid);
            bool isFirst = true;
            if (tradeCell == null)
            {
                tradeCell = new CeErpTradeCell();
                isFirst = false;
            }
            tradeCell.ctid = tid;
            tradeCell.tid = father.tid;
            tradeCell.SplitTag = soTag;
            string[] splitItems = itemMemo.Split('-');
            if (tradeCell.ShopId == 0)
            {
                CeErpShop ShopId = CeErpShop.GetShopIdByName(father.seller_nick);
                int ShopIds = 0;
                if (ShopId != null)
                {
                    ShopIds = ShopId.ID;
                }
                tradeCell.ShopId = ShopIds;
            }
            if (tradeCell.IsSample == 1 || tradeCell.IsSample == 2)
            {
                tradeCell.IsSample = 0;
            }
            if (tradeCell.isDianziOrder == 1)
            {
                tradeCell.isDianziOrder = 0;
            }
            // Fewer than six elements saves nothing.
            if (splitItems.Length < 6)
            {
                //备注格式不完整，不生成
            }
            else
            {
                string pInt = splitItems[0];
                string pCount = splitItems[1];
                bool isBuGan = false;
                string pkind = "";
                string pProduct = "";
                string pTech = "";
                string pZaizi = "";
                itemMemo = itemMemo.Replace("PVC", "pvc");
                if ((splitItems[3] == "不干胶" || itemMemo.IndexOf("PVC卡片") != -1 || itemMemo.IndexOf("pvc卡片") != -1 || itemMemo.IndexOf("海报") != -1) && itemMemo.IndexOf("礼物") == -1)
                {
                    isBuGan = true;
                    pkind = splitItems[3];
                    pProduct = splitItems[2];
                }
                else
                {
                    pkind = splitItems[2];
                    pProduct = splitItems[3];
                }

                pZaizi = splitItems[5];
                pTech = splitItems[4];
                if (isMulity)
                {
                    tradeCell.payment = orderPrice;
                    if (splitItems.Length >= 7)
                    {
                        splitItems[6] = splitItems[6].Replace("(", "");
                        splitItems[6] = splitItems[6].Replace(")", "");
                        splitItems[6] = splitItems[6].Replace("（", "");
                        splitItems[6] = splitItems[6].Replace("）", "");
                        tradeCell.MakeSupplier = splitItems[6];
                        splitItems[6] = "(" + splitItems[6] + ")";
                    }
                }
                tradeCell.ProductId = getProductIdByName(pkind);
                if (tradeCell.ProductId == 0)
                {
                    return;
                }
                DataRow usr = getUserInfoByAccount(pZaizi);
                if (usr != null)
                {
                    tradeCell.CustomerUserId = Convert.ToInt32(usr["ID"]);
                    if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                    {
                        // 该订单已被排设计 不需要下一步动作 do nothing
                    }
                    else
                    {
                        tradeCell.OrderState = (int)OrderState.HaveDesign;
                        if (tradeCell.ShopId != 0)
                        {
                            tradeCell.OrderState = orderAudit(tradeCell.ShopId);
                        }
                        if (tradeCell.DesignUserId > 0)
                        {
                            tradeCell.OrderState = (int)OrderState.Producte;
                        }
                    }
                }
                if (itemMemo.IndexOf("老客户") != -1 || itemMemo.IndexOf("老顾客") != -1)
                {
                    tradeCell.IsOldCustomer = 1;
                    if (itemMemo.IndexOf("改稿") != -1)
                    {
                        if (tradeCell.payment > 0)
                        {
                            if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                            {
                                // 该订单已被排设计 不需要下一步动作 do nothing
                            }
                            else
                            {
                                // 改稿 goes to the configured revision user when that user covers
                                // the shop and is on duty, and otherwise to the previous designer
                                // from getOldCusByBuyer. A result of 0 leaves the cell as it is.
                                int cusid = Convert.ToInt32(webConfig.PlaceChangeId);
                                CeErpUser ChangeUser = ComBase<CeErpUser>.Get(cusid);
                                if (ChangeUser != null && ("," + ChangeUser.pemShop + ",").IndexOf("," + tradeCell.ShopId.ToString() + ",") > -1 && ChangeUser.Person.OnDuty == 1)
                                {
                                }
                                else
                                {
                                    cusid = getOldCusByBuyer(father.buyer_nick, tradeCell.ShopId, tradeCell.ProductId);
                                }
                                if (cusid != 0)
                                {
                                    tradeCell.DesignUserId = cusid;
                                    tradeCell.OrderState = Convert.ToInt32(OrderState.Producte);
                                    tradeCell.WaitDesignTime = DateTime.Now;
                                    LogHelper.addLog(tradeCell.ctid, 0, "老客户改稿指派给" + (cusid == Convert.ToInt32(webConfig.PlaceChangeId) ? "下单部" : "原设计师"), tradeCell.OrderState);
                                }
                            }
                        }
                    }
                    else
                    {
                        // 老客户单全部派给下单部
                        if (tradeCell.payment != 0)
                        {
                            tradeCell.OrderState = Convert.ToInt32(OrderState.Producte);
                            tradeCell.DesignUserId = Convert.ToInt32(webConfig.PlaceDesigner_id); ;
                            tradeCell.WaitDesignTime = DateTime.Now;
                            LogHelper.addLog(tradeCell.ctid, 0, "老客户单指派到下单部" + tradeCell.DesignUserId.ToString(), tradeCell.OrderState);
                        }
                    }
                }
                if (pProduct.IndexOf("铜板纸") != -1)
                {
                    pProduct = pProduct.Replace("铜板纸", "铜版纸");
                }
                tradeCell.Material = pProduct;
                tradeCell.ProductSize = pInt;
                tradeCell.ProductCount = pCount;
                tradeCell.Craft = pTech;
                tradeCell.pay_time = father.pay_time;

                if (pkind == "现货手提袋")
                {
                    tradeCell.OrderState = (int)OrderState.Complete;
                    tradeCell.FinishPlaceTime = DateTime.Now;
                }
                string tid_memo = "(" + father.tid + ")-";
                string otherMemo = "";
                // Poster memos are written as kind+size-count(tid)-craft, followed by shop, nick,
                // province and Tb. Shipping and urgency flags are read only in the other branch.
                if (itemMemo.IndexOf("海报") != -1)
                {
                    tid_memo = splitItems[2];
                    tid_memo += splitItems[0];
                    tid_memo += "-";

                    tid_memo += splitItems[1];
                    tid_memo += "(";
                    tid_memo += father.tid;
                    tid_memo += ")";
                    tid_memo += "-";

                    tid_memo += splitItems[4];
                    string shop = getShopSNameByName(father.seller_nick);
                    tid_memo = tid_memo + "-" + shop;

                    if (father.buyer_nick.IndexOf("*") < 0)
                    {
                        tid_memo = tid_memo + "-" + father.buyer_nick;
                    }

                    tid_memo = tid_memo + "-" + father.receiver_state;
                    if (usr != null)
                    {
                        tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
                    }
                    if (isMulity)
                    {
                        tid_memo = tid_memo + "-[C" + totalCount.ToString() + "+" + orderIndex.ToString() + "]";
                    }
                    if (splitItems.Length > 7)
                    {
                        for (int i = 7; i < splitItems.Length; i++)
                        {
                            otherMemo += splitItems[i];
                            otherMemo += "-";
                        }
                    }
                }
                else
                {
                    // Other memos follow the general layout: maker first, account skipped, element
                    // 6 skipped, elements from 7 to otherMemo, and no dash after elements 2 and 3.
                    if (splitItems.Length >= 7)
                    {
                        tid_memo += splitItems[6];
                        tid_memo += "-";
                    }
                    for (int i = 0; i < splitItems.Length; i++)
                    {
                        if (i == 5)
                        {
                            continue;
                        }
                        if (i >= 7)
                        {
                            otherMemo += splitItems[i];
                            otherMemo += "-";
                        }
                        else
                        {
                            if (i == 6)
                            {
                                continue;
                            }
                            tid_memo += splitItems[i];
                            if (i != 2 && i != 3)
                            {
                                tid_memo += "-";
                            }

                        }
                    }
                    string shop = getShopSNameByName(father.seller_nick);
                    tid_memo += shop;

                    if (father.buyer_nick.IndexOf("*") < 0)
                    {
                        tid_memo = tid_memo + "-" + father.buyer_nick;
                    }

                    tid_memo = tid_memo + "-" + father.receiver_state;
                    if (usr != null)
                    {
                        tid_memo = tid_memo + "-" + Convert.ToString(usr["Tb"]);
                    }
                    if (itemMemo.IndexOf("顺丰到付") != -1)
                    {
                        tradeCell.IsSF = 2;
                        LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰到付", tradeCell.OrderState);
                    }
                    else if (itemMemo.IndexOf("顺丰寄付") != -1)
                    {
                        tradeCell.IsSF = 1;
                        LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "顺丰寄付", tradeCell.OrderState);
                    }
                    if (itemMemo.IndexOf("加急") != -1)
                    {
                        tradeCell.IsUrgency = true;
                        LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "加急", tradeCell.OrderState);
                    }
                }
                if (isMulity)
                {
                    tid_memo = tid_memo + "-[C" + totalCount.ToString() + "+" + orderIndex.ToString() + "]";
                }
                tid_memo = tid_memo.Replace("\n", " ");
                tradeCell.seller_memo = tid_memo;
                tradeCell.OtherMemo = otherMemo;
                if (tradeCell.IsOldCustomer == 1 && otherMemo.IndexOf("改稿") == -1)
                {
                    string dateTemp = commonHelper.getDateFromString(otherMemo);
                    if (dateTemp.Length > 0)
                    {
                        tradeCell.OldCustomerTime = Convert.ToDateTime(dateTemp);
                    }
                }
                //以下是智能判断逻辑
                if (tradeCell.IsOldCustomer == 0)
                {
                    // 此订单是查单时子单已满
                    if (tradeCell.OrderState > (int)OrderState.HaveDesign && tradeCell.DesignUserId > 0)
                    {
                        // 该订单已被排设计 不需要下一步动作 do nothing
                    }
                    else
                    {
                        // 判断是不是老客户
                        int isold = isOldAndInsertCustomerInfo(father, tradeCell);
                        // Automatic old-customer detection runs only when the memo did not already
                        // mark an old customer. Between 8:00 and 16:59, shops in OldCusPartShopId
                        // go to that list's designer; otherwise the configured old-customer user
                        // takes the cell if permitted and on duty.
                        if (isold > 0)
                        {
                            tradeCell.IsOldCustomer = 1;
                            if (isold == 2)
                                tradeCell.IsOldCustomerMore = 1;
                            int hour = DateTime.Now.Hour;
                            int oldcusid = Convert.ToInt32(webConfig.PlaceOldCusId);
                            if (webConfig.OldCusPartShopId.IndexOf("," + tradeCell.ShopId.ToString() + ",") >= 0 && hour >= 8 && hour < 17)
                            {
                                oldcusid = Convert.ToInt32(webConfig.OldCusPartShopDesigner);
                                tradeCell.OrderState = Convert.ToInt32(OrderState.Producte); ;
                                tradeCell.DesignUserId = oldcusid;
                                tradeCell.WaitDesignTime = DateTime.Now;
                            }
                            else
                            {
                                CeErpUser OldUser = ComBase<CeErpUser>.Get(oldcusid);
                                if (OldUser != null && ("," + OldUser.pemShop + ",").IndexOf("," + tradeCell.ShopId.ToString() + ",") > -1 && OldUser.Person.OnDuty == 1)
                                {
                                    tradeCell.OrderState = Convert.ToInt32(OrderState.Producte);
                                    tradeCell.DesignUserId = oldcusid;
                                    tradeCell.WaitDesignTime = DateTime.Now;
                                }
                            }
                        }
                    }
                }
                if (isFirst)
                {
                    tradeCell.Update();
                }
                else
                {
                    tradeCell.Create();
                }
                LogHelper.addLog(tradeCell.ctid, tradeCell.CustomerUserId, "新备注推送生成：" + tradeCell.seller_memo,tradeCell.OrderState);
            }

        }

        /// <summary>
        /// 取该买家最近5个单子，找出之前的设计师：
        /// 1:DesignUserId不为0且不等于 PlaceDesigner_id 2：该设计师有当前店铺和产品的权限且在岗
        /// </summary>
        ///
        public static int getOldCusByBuyer(string buyer, int shopId, int prodcutId)
        {
            // From 17:00 on, no previous designer is returned, so revisions fall back to the other
            // routing.
            if (DateTime.Now.Hour >= 17)
            {
                return 0;
            }
            // Reads up to five cells of the buyer in whatever order the view returns, since there
            // is no ORDER BY. Only the first cell with a designer other than 0 and the placing
            // designer is checked. That designer must have the shop in pemShop and the product in
            // pemDesign, a designer PostCode and OnDuty = 1; otherwise 0 is returned without
            // looking further.
            string sql = "select top 5 * from view_erptradecell where buyer_nick='" + SqlSafe(buyer) + "';";
            DataTable dt = ComBase<CeErpTradeRefund>.ExecuteDataset(sql).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                if (Convert.ToInt32(dr["DesignUserId"]) != 0 && Convert.ToInt32(dr["DesignUserId"]) != Convert.ToInt32(webConfig.PlaceDesigner_id))
                {
                    int cusid = Convert.ToInt32(dr["DesignUserId"]);
                    string cus_sql = "select * from view_erpuser where ','+pemShop+',' like '%," + shopId.ToString() + ",%' and (PostCode='Designer' or PostCode='DesignerMr')  and ','+pemDesign+',' like '%," + prodcutId.ToString() + ",%' and OnDuty=1 and id=" + cusid.ToString();
                    DataTable dtt = ComBase<CeErpTradeRefund>.ExecuteDataset(cus_sql).Tables[0];
                    if (dtt.Rows.Count > 0)
                    {
                        return cusid;
                    }
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// 根据产品名字获取产品Id（包含拼写纠正）
        /// </summary>
        /// <param name="proName"></param>
        public static int getProductIdByName(string proName)
        {
            // One known misspelling is corrected before the lookup by uuid. A result of 0 means no
            // product, which makes every builder stop without saving.
            string proNew = proName;
            if (proNew == "暧心贴")
            {
                proNew = "暖心贴";
            }
            string sql = "select top 1 * from ce_erpproduct where uuid='" + SqlSafe(proNew) + "';";
            DataTable dt = ComBase<CeErpTradeRefund>.ExecuteDataset(sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0]["ID"]);
            }
            return 0;
        }

        /// <summary>
        /// 通过名字获取标记内容
        /// </summary>
        /// <param name="seller_nick"></param>
        /// <returns></returns>
        public static string getShopSNameByName(string seller_nick)
        {
            // Short shop name used in cell memos; an unknown shop gives an empty string.
            string sql = "select * from CE_ErpShop where ShopName='" + SqlSafe(seller_nick) + "';";
            DataTable dt = ComBase<CeErpTradeRefund>.ExecuteDataset(sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                return Convert.ToString(dt.Rows[0]["SName"]);
            }
            return "";
        }

        /// <summary>
        /// 查询关联单 
        /// </summary>
        /// <param name="buyer"></param>
        /// <returns></returns>
        public static DataRow getRelationOrder(string buyer, string sampTid)
        {
            //排除补差价，目的是为了在备注中找出主单的信息
            string sql = "select top 3 * from view_erptradecell where buyer_nick='" + SqlSafe(buyer) + "' and seller_memo not like '%补差价%' and tid<>'" + SqlSafe(sampTid) + "' order by id desc";
            // Reads up to three of the buyer's newest cells by id, leaving out 补差价 memos and the
            // given tid.
            DataTable dt = ComBase<CeErpTradeRefund>.ExecuteDataset(sql).Tables[0];
            if (dt.Rows.Count > 0)
            {
                DataRow returnDR = dt.Rows[0];
                if (dt.Rows.Count == 1)
                {
                    return returnDR;
                }
                else
                {
                    int index = 0;
                    // Starting from the newest row, a later row replaces the pick when it was paid
                    // on the same calendar day, so the result is the last of the rows sharing the
                    // newest row's pay day. Example: rows paid on days D, D and D−1, newest first,
                    // return the second row.
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (index != 0)
                        {
                            DateTime beforeDay = Convert.ToDateTime(returnDR["pay_time"]).Date;
                            DateTime nowDay = Convert.ToDateTime(dr["pay_time"]).Date;
                            if (beforeDay == nowDay)//仍然要求买家日期要为同一天才有效
                            {
                                returnDR = dr;
                            }
                        }
                        index++;
                    }
                    return returnDR;
                }
            }
            else
                return null;
        }



        /// <summary>
        /// 获取设计师账户信息
        /// </summary>
        /// <param name="account">设计师账户</param>
        /// <returns></returns>
        public static DataRow getUserInfoByAccount(string account)
        {
            // Only open accounts match. The first row is returned, or null when there is none.
            string sql = "select * from view_erpuser where isOpen=1 and  Account='" + SqlSafe(account) + "'";
            DataTable dt = ComBase<CeErpTradeCell>.ExecuteDataset(sql).Tables[0];
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0];
            }
            return null;
        }

        /// <summary>
        /// 根据店铺编码获取店铺名称
        /// </summary>
        /// <param name="code">店铺编码</param>
        /// <returns></returns>
        public static string getShopNameByECode(string code)
        {
            // The shop code from a push is matched against the AppSecret column; no match gives an
            // empty string.
            string sql = "select * from CE_ErpShop where AppSecret='" + SqlSafe(code) + "'";
            DataTable dt = ComBase<CeErpTradeCell>.ExecuteDataset(sql).Tables[0];
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["ShopName"].ToString();
            }
            return "";
        }

        /// <summary>
        /// 时间戳转时间
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public static DateTime StampToDateTime(string timeStamp)
        {
            // The Unix epoch converted to local time is the base. Appending four zeros to the
            // millisecond stamp turns it into 100-nanosecond ticks, since 1 ms is 10,000 ticks.
            // Example: "1000" becomes 10,000,000 ticks, one second after the base. long.Parse
            // throws on non-digit text.
            System.DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1)); // 当地时区
            long lTime = long.Parse(timeStamp + "0000");
            TimeSpan toNow = new TimeSpan(lTime);
            return dateTimeStart.Add(toNow);
        }
        #endregion

        #region 请求TMC交易推送的新格式推送信息

        /// <summary>
        /// 订单创建
        /// </summary>
        /// <param name="res"></param>
        public static void Api_Tmc_CreateNewOrder(string res)
        {
            // Handles the full-info response. Only the first content item is used, and unlike the
            // push handlers every trade field is rewritten on each call.
            Api_trade_fullinfo_get_response_Obj obj = null;
            if (res == "")
                return;
            try
            {
                res = GetUTF8String(Encoding.UTF8.GetBytes(res));
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Api_trade_fullinfo_get_response_Obj>(res);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, ex.Message);
            }
            if (obj == null)
            {
                Console.WriteLine("Api_trade_fullinfo_get_response_Obj isNull");
            }
            else
            {
                Api_trade_fullinfo_get_response_Obj.ContentItem Obj = null;
                // An empty content list ends processing without writes.
                if (obj.response.data.content.Count > 0)
                {
                    Obj = obj.response.data.content[0];
                }
                if (Obj == null)
                {
                    return;
                }

                //如果订单状态是已删除，这个tb会推送一个，这里主动处理
                if (Obj.status == "DELETED" || Obj.status == "CANCEL" || Obj.status == "UNKNOWN" || Obj.status == "UNPAID")
                {
                    return;
                }
                var lines = Obj.lines;
                StringBuilder sqlsb = new StringBuilder();
                CeErpTrade trade = CeErpTrade.Get(Obj.refOid);
                bool isFirst = false;
                if (trade == null)
                {
                    trade = new CeErpTrade();
                    isFirst = true;
                }
                trade.tid = Obj.refOid;
                if (Obj.posCode != null)
                    trade.posCode = Obj.posCode;
                trade.status = Obj.status;
                trade.seller_flag = Obj.flag;
                trade.type = Obj.refType;
                trade.price = Convert.ToDouble(Obj.totalPrice);
                trade.discount_fee = Convert.ToDouble(Obj.discountFee);
                trade.total_fee = Convert.ToDouble(Obj.totalFee);//订单金额
                trade.created = StampToDateTime(Obj.orderTime);
                // Times are checked only for null. An empty string parses as 0 and gives the base
                // epoch time.
                if (Obj.payTime != null)
                {
                    trade.pay_time = StampToDateTime(Obj.payTime);
                }
                if (Obj.modifyTime != null)
                {
                    trade.modified = StampToDateTime(Obj.modifyTime);
                }
                if (Obj.finishTime != null)
                {
                    trade.end_time = StampToDateTime(Obj.finishTime);
                }
                trade.buyer_nick = GetNull_tostring(Obj.openBuyerNick);//客户name
                trade.buyer_id = GetNull_tostring(Obj.openBuyerId);
                trade.seller_nick = GetNull_tostring(Obj.openSellerNick);
                if (trade.seller_nick == "")
                {
                    trade.seller_nick = getShopNameByECode(trade.posCode);
                }

                trade.payment = Convert.ToDouble(Obj.payment);

                trade.receiver_state = Obj.receiverState;
                trade.receiver_city = Obj.receiverCity;
                trade.receiver_town = GetNoNullValue_string(Obj.receiverTown);
                trade.receiver_district = GetNoNullValue_string(Obj.receiverDistrict);

                if (Obj.shippingTime != null)
                {
                    trade.delivery_time = StampToDateTime(Obj.shippingTime);
                }

                trade.buyer_memo = GetNoNullValue_string(Obj.buyerMemo);//买家备注
                trade.seller_memo = GetNoNullValue_string(Obj.sellerMemo);//卖家备注
                // Same nickname extraction as in Api_TmcTradeMsg, working on the raw memo.
                // trade.seller_memo keeps the cleaned full text.
                if (trade.seller_nick != "" && trade.pay_time > StampToDateTime("1725120000000"))
                {
                    if (Obj.refType == "TMALL" || Obj.refType == "TB")
                    {
                        string[] sAry = Obj.sellerMemo.Split('-');
                        List<string> ary = new List<string>(sAry);
                        string logo = "";
                        if (trade.seller_memo.IndexOf("logo") != -1 || trade.seller_memo.IndexOf("LOGO") != -1)
                        {
                            if (ary.Count > 3)
                            {
                                logo = ary[3];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("补差") != -1 && ary.Count < 6)// 补差特殊处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("默拍单") != -1 && ary.Count < 6) // 默拍特殊处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("寄样") != -1) // 寄样处理
                        {
                            if (ary.Count > 3)
                            {
                                logo = ary[3];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("拿样订单") != -1) // 拿样订单处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else if (trade.seller_memo.IndexOf("礼物") != -1 && ary.Count < 6) // 礼物特殊处理
                        {
                            if (ary.Count > 1)
                            {
                                logo = ary[1];
                            }
                        }
                        else
                        {
                            if (ary.Count > 5)
                            {
                                logo = ary[5];
                            }
                        }
                        Obj.sellerMemo = string.Join("-", ary);
                        Obj.sellerMemo = Obj.sellerMemo.Replace("-" + logo, string.Empty);
                        trade.buyer_nick = logo.Replace("+", "-").Replace("#", "logo").Replace("@", "LOGO");//后面部分才是顾客要求的昵称
                    }
                }
                if (isFirst)
                {
                    trade.Create();
                }
                else
                {
                    trade.Update();
                }

                bool isXianHuo = false;//是否现货
                string seller_memo = "(" + trade.tid + ")现货-";
                // Lines are fully rewritten on each call, and the in-stock test is limited to 现货
                // and 封酒贴 without 定制.
                foreach (Api_trade_fullinfo_get_response_Obj.LinesItem or in lines)
                {
                    bool isOrderFirst = false;
                    CeErpTradeOrder tradeOrder = CeErpTradeOrder.GetByOid(or.refOlId);
                    if (tradeOrder == null)
                    {
                        tradeOrder = new CeErpTradeOrder();
                        isOrderFirst = true;
                    }
                    tradeOrder.tid = trade.tid;
                    tradeOrder.oid = or.refOlId;
                    tradeOrder.buyer_nick = trade.buyer_nick;
                    tradeOrder.refund_status = or.refundStatus;
                    tradeOrder.status = trade.status;
                    tradeOrder.title = or.title;
                    tradeOrder.price = Convert.ToDouble(or.price);
                    if (or.picUrl != null)
                        tradeOrder.pic_path = or.picUrl;
                    tradeOrder.num = Convert.ToDouble(or.num.ToString());
                    tradeOrder.payment = Convert.ToDouble(or.price);
                    if (or.refSkuId != null && or.standards != null && (or.standards.IndexOf("现货") != -1 || or.standards.IndexOf("封酒贴") != -1) && or.standards.IndexOf("定制") == -1)
                    {
                        tradeOrder.sku_properties_name = or.standards;
                        tradeOrder.sku_id = or.refSkuId;
                        isXianHuo = true;
                        seller_memo += tradeOrder.sku_properties_name;
                        seller_memo = seller_memo + "-数量：" + tradeOrder.num.ToString() + "；      ";
                    }
                    if (isOrderFirst)
                    {
                        tradeOrder.Create();
                    }
                    else
                    {
                        tradeOrder.Update();
                    }
                }
                CeErpTradeCell tradeCell = null;
                // The cell keyed by the trade id is created only if missing. ProductCount and
                // AfterSalePayment are not set here, and creation errors are logged.
                tradeCell = CeErpTradeCell.GetByCtid(Obj.refOid);
                if (tradeCell == null)
                {
                    try
                    {
                        tradeCell = new CeErpTradeCell();
                        tradeCell.ctid = Obj.refOid;
                        tradeCell.tid = Obj.refOid;
                        tradeCell.payment = Convert.ToDouble(Obj.payment);
                        if (Obj.payTime != null)
                        {
                            tradeCell.pay_time = StampToDateTime(Obj.payTime);
                        }
                        CeErpShop shopic = CeErpShop.GetShopIdByName(trade.seller_nick);
                        int ShopId = 0;
                        if (shopic != null)
                        {
                            ShopId = shopic.ID;
                        }
                        tradeCell.ShopId = ShopId;
                        if (isXianHuo)
                        {
                            tradeCell.OrderState = (int)OrderState.Complete;
                            tradeCell.seller_memo = seller_memo;
                            tradeCell.SupplierId = Convert.ToInt32(webConfig.SampleOrderSupplier);
                            tradeCell.IsXianHuo = 1;
                            tradeCell.FinishPlaceTime = tradeCell.pay_time;
                            if (seller_memo.IndexOf("封酒贴") != -1)
                            {
                                tradeCell.SupplierId = Convert.ToInt32(webConfig.Fengjiutie_supid);
                                if (trade.buyer_memo != "")//封酒贴组装
                                {
                                    tradeCell.OrderState = (int)OrderState.HaveDesign;
                                    tradeCell.ProductId = 1;
                                    tradeCell.IsXianHuo = 0;
                                    seller_memo = seller_memo.Replace("现货", "");
                                    seller_memo = seller_memo.Replace(" ", "");
                                    tradeCell.seller_memo = seller_memo;
                                }
                            }
                            else if (seller_memo.IndexOf("喜字贴") != -1)
                            {
                                tradeCell.SupplierId = 70;
                            }
                        }
                        tradeCell.Create();
                    }
                    catch (Exception ex)
                    {
                        XLog.SaveLog(0, ex.Message);
                    }
                }
                // Any non-empty memo calls createCellOrder whether it changed or not. That
                // method's own progress checks decide whether cells are rebuilt.
                if (Obj.sellerMemo.Length > 0)
                {
                    try
                    {
                        createCellOrder(trade, Obj.refOid, Obj.sellerMemo, Obj.openBuyerNick);
                    }
                    catch (Exception ex)
                    {
                        XLog.SaveLog(0, res + "|" + ex.Message);
                    }
                }
            }
        }
        #endregion

        #region 老客户的方法（TMC根据老客户处理业务）
        /// <summary>
        /// 是否老客户（决定做什么处理）
        /// </summary>
        /// <param name="father"></param>
        /// <returns></returns>
        public static int isOldCustomerOrder(CeErpTrade father)
        {
            // Returns 1 if any customer record has this buyer nick in any shop, and 0 otherwise,
            // including when the seller nick is empty. Nothing is written.
            if (father.seller_nick == "")
                return 0;
            CeErpCustomer customerobj = null;
            customerobj = CeErpCustomer.GetByNick(father.buyer_nick);
            if (customerobj != null)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public static int isOldAndInsertCustomerInfo(CeErpTrade father, CeErpTradeCell tradecell)
        {
            // Records the purchase and returns 0 for a new or unchanged buyer, 1 for a returning
            // buyer, and 2 when the returning buyer also ordered a larger quantity. An empty
            // seller nick gives 0 with no write.
            if (father.seller_nick == "")
                return 0;
            CeErpCustomer customerobj = null;
            // Looks the customer up by nick and shop, falling back to buyer id and shop.
            customerobj = CeErpCustomer.GetByNickAndShop(father.buyer_nick, father.seller_nick);
            if (customerobj == null)//按买家id取备用
            {
                customerobj = CeErpCustomer.GetByIdAndShop(father.buyer_id, father.seller_nick);
            }
            // currentCount is parsed from the cell's ProductCount text by
            // commonHelper.getIntCountFromString.
            int currentCount = commonHelper.getIntCountFromString(tradecell.ProductCount);
            if (customerobj != null)//表里原有记录则修改
            {
                // A null lastbuy_time prints as an empty string, so such a record returns 0 and is
                // left unchanged.
                if (customerobj.lastbuy_time.ToString() == "")
                {
                    return 0;
                }
                DateTime checkTime = (DateTime)customerobj.lastbuy_time;
                // If the record already holds a later purchase, this older one is ignored.
                if (checkTime.CompareTo((DateTime)father.pay_time) > 0)//已经记录比较新的号码了，这个号码的记录不处理
                    return 0;
                customerobj.buyer_id = father.buyer_id;
                int isold = 0;
                int temp_PCount = customerobj.product_count;
                // A repeated call for the same trade, such as one per split cell, only updates the
                // quantity, so the purchase is counted once.
                if (customerobj.lastTid == father.tid)//表示该单下了多次多笔订单还算一次
                {
                    if (currentCount != customerobj.product_count)
                    {
                        customerobj.product_count = currentCount;
                        customerobj.Update();
                    }
                }
                else
                {
                    checkTime = (DateTime)father.pay_time;
                    // A new trade copies lastbuy_time and lastTid into their ...2 fields, adds the
                    // payment and one purchase, and stores the gap in days as rounded by
                    // Convert.ToInt32. 2.6 days gives 3, and 2.5 gives 2 because of banker's
                    // rounding.
                    TimeSpan sp = checkTime.Subtract((DateTime)customerobj.lastbuy_time);
                    customerobj.buyer_nick = father.buyer_nick;
                    customerobj.buy_day = Convert.ToInt32(sp.TotalDays);
                    customerobj.total_fee = customerobj.total_fee + Convert.ToDouble(father.payment);
                    customerobj.buy_count = customerobj.buy_count + 1;
                    customerobj.lastbuy_time2 = customerobj.lastbuy_time;
                    customerobj.lastbuy_time = father.pay_time;
                    customerobj.product_count = currentCount;
                    customerobj.lastTid2 = customerobj.lastTid;
                    customerobj.lastTid = father.tid;
                    customerobj.Update();
                }
                // The buyer counts as returning only when that gap exceeds one day. product_count
                // already equals currentCount, so the quantity test uses temp_PCount, the value
                // from before this call. Example: 100 earlier and 200 now, 10 days apart, gives 2;
                // the same quantity gives 1; a repeat within one day gives 0.
                if (customerobj.buy_day > 1)
                {
                    if (currentCount > temp_PCount && customerobj.product_count != 0)
                    {
                        // 数量比上次多
                        customerobj.isMore = 1;
                        isold = 2;
                    }
                    else
                        isold = 1;
                }
                else
                {
                    isold = 0;
                }
                return isold;
            }
            else
            {
                try
                {
                    // First purchase in this shop: a record is created and 0 returned. A creation
                    // error is logged and 0 returned as well.
                    customerobj = new CeErpCustomer();
                    customerobj.buyer_nick = father.buyer_nick;
                    customerobj.seller_nick = father.seller_nick;
                    customerobj.buyer_id = father.buyer_id;
                    customerobj.buy_day = 0;
                    customerobj.buy_count = 1;
                    customerobj.lastbuy_time = father.pay_time;
                    customerobj.lastTid = father.tid;
                    customerobj.total_fee = Convert.ToDouble(father.payment);
                    customerobj.product_count = currentCount;
                    customerobj.Create();
                    return 0;
                }
                catch (Exception ex)
                {
                    XLog.SaveLog(0, father.tid + father.buyer_nick + ":" + ex.Message);
                }
                return 0;
            }

        }

        /// <summary>
        /// 删除老客户信息
        /// </summary>
        /// <param name="trade"></param>
        public static void removeOldCustomerInfo(CeErpTrade trade)
        {
            CeErpCustomer customerobj = null;
            // Undoes the latest purchase only if it belongs to this trade. The previous tid and
            // time come back from the ...2 fields and the count drops by one, or the record is
            // deleted when it held the only purchase. Totals, gap and quantity are not restored,
            // and only one level of history exists.
            customerobj = CeErpCustomer.GetByNickAndShop(trade.buyer_nick, trade.seller_nick);

            if (customerobj != null)//表里原有记录则修改
            {
                if (customerobj.lastTid == trade.tid)
                {
                    if (customerobj.buy_count > 1)
                    {
                        customerobj.lastTid = customerobj.lastTid2;
                        customerobj.lastbuy_time = customerobj.lastbuy_time2;
                        customerobj.buy_count = customerobj.buy_count - 1;
                        customerobj.Update();
                    }
                    else
                    {
                        CeErpCustomer.Del(customerobj.ID);
                    }

                }
            }

        }
        #endregion

        #region 特殊推送业务订单生成（TMC推送备注改变的，支付后的）
        /// <summary>
        /// TMC推送下单
        /// </summary>
        /// <param name="content">tmc推送的数据</param>
        public static void API_Tmc_TradeBuyerPay(string content)
        {
            Api_tmc_trade_info_Obj obj = null;
            if (content == "")
                return;
            try
            {
                // Only refOid is used from the push. The full trade is fetched through
                // apiHelper.API_TradeFullinfoGet and processed by Api_Tmc_CreateNewOrder.
                content = GetUTF8String(Encoding.UTF8.GetBytes(content));
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Api_tmc_trade_info_Obj>(content);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, content + "|" + ex.Message);
            }
            if (obj == null)
            {
                Console.WriteLine("Api_tmc_trade_info_Obj isNull");
            }
            else
            {
                Api_tmc_trade_info_Obj.Content Obj = obj.content;
                string return_res = apiHelper.API_TradeFullinfoGet(Obj.refOid);
                Api_Tmc_CreateNewOrder(return_res);
            }
        }

        /// <summary>
        /// TMC推送备注更改
        /// </summary>
        /// <param name="content"></param>
        public static void API_Tmc_TradeMemoModified(string content)
        {
            Api_tmc_trade_info_Obj obj = null;
            if (content == "")
                return;
            try
            {
                content = GetUTF8String(Encoding.UTF8.GetBytes(content));
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Api_tmc_trade_info_Obj>(content);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, content + "|" + ex.Message);
            }
            if (obj == null)
            {
                Console.WriteLine("Api_tmc_trade_info_Obj isNull");
            }
            else
            {
                Api_tmc_trade_info_Obj.Content Obj = obj.content;
                // Memos of unknown trades are ignored. The raw memo goes to createCellOrder
                // without forcing a rebuild.
                CeErpTrade father = CeErpTrade.Get(Obj.refOid);
                if (father == null)
                    return;
                createCellOrder(father, Obj.refOid, Obj.sellerMemo, Obj.sellerMemo, false);
            }
        }
        #endregion

        #region 订单审核模式处理
        /// <summary>
        /// 订单审核
        /// </summary>
        /// <param name="shopId">店铺id</param>
        public static int orderAudit(int shopId)
        {
            // -1：审核、 2：无审核
            try
            {
                // Returns the starting OrderState for a shop: -1 when the shop requires audit and
                // 2 otherwise. A missing shop or any lookup error also gives 2.
                CeErpShop shop = CeErpShop.GetShopById(shopId);
                if (shop == null)
                    return 2;
                if (shop.orderAudit == false)
                {
                    return 2;
                }
                else
                    return -1;

            }
            catch (Exception ex)
            {
                return 2;
            }
        }

        /// <summary>
        /// 自动派单处理（非物料订单）
        /// </summary>
        /// <param name="tid"></param>
        public static void autoCell(string tid)
        {
            // An empty tid does nothing.
            if (tid.Length == 0)
            {

            }
            else
            {
                // 条件判断
                DateTime time = DateTime.Now;
                // Dispatch runs only from 9:00 to 18:59.
                if (time.Hour < 9 || time.Hour > 18)
                {
                    return;
                }
                try
                {
                    // Candidates are the tid's cells in state 2 with a product, no designer, a
                    // positive payment and no refund. Urgent cells come first, then earlier pay
                    // times.
                    string sql = string.Format(@"select ctid,IsOldCustomer,shopid from view_ErpTradeCell where tid='{0}' and orderstate=2 and productid<>0 and designuserid=0  and payment>0 and isrefund=0 order by IsUrgency desc,pay_time asc;", SqlSafe(tid));
                    DataTable dtai = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                    if (dtai != null && dtai.Rows.Count > 0)
                    {
                        // 新老客户一块派
                        bool amxupai = false;
                        foreach (DataRow dr in dtai.Rows)
                        {
                            // Between 13:00 and 16:59 the @intype value alternates per row
                            // starting with 1 (1, 0, 1, ...); at other hours it is always 0.
                            if (time.Hour > 12 && time.Hour < 17)
                            {
                                // 新派老
                                if (amxupai)
                                {
                                    amxupai = false;
                                }
                                else
                                {
                                    amxupai = true;
                                }

                            }
                            else
                            {
                                amxupai = false;
                            }
                            string isold = dr["IsOldCustomer"].ToString();
                            string back = "";
                            CeErpShop ty = ComBase<CeErpShop>.Get(dr["shopid"]);
                            int tyid = 0;
                            if (ty != null)
                            {
                                tyid = ty.UserID;
                            }
                            System.Data.SqlClient.SqlParameter[] parameters = { new System.Data.SqlClient.SqlParameter("@inctid", SqlDbType.VarChar, 200), new System.Data.SqlClient.SqlParameter("@intype", SqlDbType.Int, 5), new System.Data.SqlClient.SqlParameter("@res", SqlDbType.VarChar, 50) };
                            parameters[0].Value = dr["ctid"].ToString();
                            parameters[1].Value = (amxupai ? 1 : 0);
                            parameters[2].Direction = ParameterDirection.Output;
                            // Old-customer cells of a shop whose UserID is 241 use
                            // sp_autodispatch_day, and all others use sp_autodispatch. The
                            // procedure's @res output is read into back after each call.
                            if (isold == "1" && tyid == 241)
                            { DbHelper.DbConn.ExecuteNonQuery(CommandType.StoredProcedure, "sp_autodispatch_day", parameters); }
                            else
                            {
                                DbHelper.DbConn.ExecuteNonQuery(CommandType.StoredProcedure, "sp_autodispatch", parameters);
                            }
                            back = parameters[2].Value.ToString();
                        }
                    }

                }
                catch (Exception ex)
                {
                    // An error stops the loop for this tid and is logged, not rethrown.
                    XLog.SaveLog(0, tid + "|实时派单错误|" + ex.Message);
                }
            }


        }




        #endregion
    }
}
