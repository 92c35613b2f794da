/*
 * Wraps Taobao and Cainiao calls for business callers. It finds a shop's session key through
 * taobaoHelper.ShopKeyDics (by shop name, by posCode, or by the shop stored on the trade), then
 * either calls taobaoHelper or posts to the proxy itself through Top, and reshapes the raw JSON
 * for the caller. Shipping results are the raw reply, with a text prefix on success. Trade details
 * and waybills come back in a {response:{success,data:{content}}} envelope. Waybills fetched by
 * API_GetWaybill are kept in a static, lock-guarded dictionary, so later print and cancel calls
 * can find the courier, order and print data; when a code is not there, the database is searched
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using BizCom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLData;

namespace SiteCore
{
    /// <summary>
    /// 业务用的淘宝/菜鸟接口: 取店铺授权后调 taobaoHelper, 并把返回整理成调用方使用的结果
    /// </summary>
    public class apiHelper
    {
        /// <summary>
        /// One HttpHelper instance is shared by every Top call.
        /// </summary>
        static HttpHelper tb_http = new HttpHelper();
        /// <summary>取号得到的面单: 单号 → { cpCode, ctid, printData }</summary>
        static readonly Dictionary<string, string[]> waybills = new Dictionary<string, string[]>();

        #region 店铺授权
        /// <summary>店铺名或 posCode (店铺 AppSecret) 对应的 SessionKey</summary>
        static string SessionOf(string shop)
        {
            // A name that is a key in ShopKeyDics yields its session key. Any other value passes
            // through unchanged, so a posCode that already is a session key works as one; null
            // becomes "".
            string key;
            if (!string.IsNullOrEmpty(shop) && taobaoHelper.ShopKeyDics.TryGetValue(shop, out key)) return key;
            return shop ?? "";
        }

        /// <summary>posCode 为空时按交易的店铺取</summary>
        static string Session(string tid, string posCode)
        {
            // A non-empty posCode wins. Otherwise the trade's own posCode is used, then its
            // seller_nick; an unknown trade gives "", which callers send on as an empty session.
            if (!string.IsNullOrEmpty(posCode)) return SessionOf(posCode);
            CeErpTrade t = CeErpTrade.Get(tid);
            return t == null ? "" : SessionOf(string.IsNullOrEmpty(t.posCode) ? t.seller_nick : t.posCode);
        }

        /// <summary>posCode 或店铺名对应的店铺名</summary>
        static string ShopOf(string tid, string posCode)
        {
            // This is the reverse of SessionOf, because TradeMemoUpdate wants a shop name rather
            // than a session key.
            var d = taobaoHelper.ShopKeyDics;
            if (!string.IsNullOrEmpty(posCode))
            {
                // A posCode that is already a shop name is returned as is. One equal to a session
                // key returns the first shop name whose value matches it, found by a linear scan.
                if (d.ContainsKey(posCode)) return posCode;
                string name = d.Where(x => x.Value == posCode).Select(x => x.Key).FirstOrDefault();
                if (name != null) return name;
            }
            CeErpTrade t = CeErpTrade.Get(tid);
            return t == null ? "" : t.seller_nick;
        }

        /// <summary>订单所在店铺的 SessionKey, 找不到时用第一个已授权店铺 (电子面单账户)</summary>
        static string SessionOfCtid(string ctid)
        {
            // The order's seller_nick comes from view_erptradecell. If the ctid has no row, the
            // first value the shop dictionary enumerates is used, or "" when no shop is
            // authorized.
            DataTable dt = DbHelper.DbConn.ExecuteDataset("select seller_nick from view_erptradecell where ctid='" + commonHelper.Q(ctid) + "'").Tables[0];
            if (dt.Rows.Count > 0) return SessionOf(dt.Rows[0]["seller_nick"].ToString());
            return taobaoHelper.ShopKeyDics.Values.FirstOrDefault() ?? "";
        }
        #endregion

        #region 通用
        static JObject Parse(string s)
        {
            // Returns null on any parse failure, including null or empty text and JSON whose root
            // is not an object; callers treat null as no usable reply.
            try { return JObject.Parse(s ?? ""); }
            catch (Exception) { return null; }
        }

        /// <summary>淘宝错误 (error_response) 的说明, 无错误则 null</summary>
        static string[] TopError(JObject jo, string raw)
        {
            // There are three outcomes. A parsed reply without error_response gives null, meaning
            // no error. A parsed error_response gives [sub_code or code, sub_msg or msg]. An
            // unparsable reply gives ["-1", the raw text], or the no-reply message when the text
            // is empty.
            JToken e = jo == null ? null : jo["error_response"];
            if (jo != null && e == null) return null;
            if (e == null) return new[] { "-1", string.IsNullOrEmpty(raw) ? "接口无返回" : raw };
            return new[] { (string)(e["sub_code"] ?? e["code"]), (string)(e["sub_msg"] ?? e["msg"]) };
        }

        static bool IsSuccess(JObject jo)
        {
            // Searches the whole tree, at any depth, so the differently nested replies of send,
            // dummy send and cancel all work. Only a JSON boolean true counts; a string "true"
            // does not.
            return jo != null && jo.Descendants().OfType<JProperty>().Any(p => (p.Name == "is_success" || p.Name == "isSuccess" || p.Name == "cancel_result")
                && p.Value.Type == JTokenType.Boolean && (bool)p.Value);
        }

        /// <summary>与 taobaoHelper 相同格式的代理请求</summary>
        static string Top(string sessionKey, string method, object request)
        {
            // Only requestObjectJson is URL-encoded; the session key, method name and sign are
            // added as they are.
            List<string> lst = new List<string>();
            lst.Add("action=executeTopApi");
            lst.Add("format=1");
            lst.Add("SessionKey=" + sessionKey);
            lst.Add("sign=" + taobaoHelper.GetSign());
            lst.Add("isItemApi=3");
            lst.Add("methodName=" + method);
            lst.Add("requestObjectJson=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(request)));
            HttpItem item = new HttpItem()
            {
                URL = webConfig.TaobaoApiUrl + "/taobaoapi",
                Method = "POST",
                ContentType = "application/x-www-form-urlencoded",
                Postdata = string.Join("&", lst.ToArray())
            };
            // The body is returned without any status check; callers run it through Parse.
            return tb_http.GetHtml(item).Html;
        }

        static string ErrorJson(string code, string msg)
        {
            // This is a flat error shape, unlike the response-wrapped shape that API_GetWaybill
            // returns on success.
            return new JObject { ["success"] = false, ["errorCode"] = code, ["errorMsg"] = msg }.ToString(Formatting.None);
        }
        #endregion

        #region 发货与备注
        /// <summary>
        /// 线上发货; 成功时返回 "发货成功:" + 接口原文 (含 true), 失败返回接口原文
        /// </summary>
        public static string API_LogisticsOnlineSend(string tid, string posCode, string companyCode, string outSid)
        {
            // The company code is passed as both code and name, so a code that does not reduce to
            // letters and digits can still match a Chinese courier name it contains. For example,
            // "LINK_YTO" becomes "YTO".
            string raw = taobaoHelper.LogisticsOnlineSend(Session(tid, posCode), tid, commonHelper.GetD3ComCode(companyCode, companyCode), outSid);
            // Callers tell success from failure by the "发货成功:" prefix.
            return IsSuccess(Parse(raw)) ? "发货成功:" + raw : raw;
        }

        /// <summary>
        /// 无需物流发货; 成功时返回 "发货成功:" + 接口原文, 失败返回接口原文
        /// </summary>
        public static string API_LogisticsDummySend(string tid, string posCode)
        {
            // Goes straight through Top with only the tid; no company or waybill number is needed.
            string raw = Top(Session(tid, posCode), "taobao.logistics.dummy.send", new { tid = tid });
            return IsSuccess(Parse(raw)) ? "发货成功:" + raw : raw;
        }

        /// <summary>
        /// 修改交易卖家备注; flag 为空时保留交易原有旗帜。返回接口原文
        /// </summary>
        public static string API_TradeMemoUpdate(string tid, string posCode, string flag, string memo)
        {
            int f;
            // A flag that is not an integer (null, empty or text) keeps the trade's current
            // seller_flag, or 0 when the trade is unknown; "3" sets flag 3.
            if (!int.TryParse(flag, out f))
            {
                CeErpTrade t = CeErpTrade.Get(tid);
                f = t == null ? 0 : t.seller_flag;
            }
            string shop = ShopOf(tid, posCode);
            return taobaoHelper.TradeMemoUpdate(tid, shop, f, memo ?? "");
        }
        #endregion

        #region 交易详情
        static string Stamp(JToken t)
        {
            DateTime d;
            if (t == null || !DateTime.TryParse((string)t, out d)) return null;
            // Converts a parsed local time to Unix milliseconds by subtracting the epoch expressed
            // in local time. In a UTC+8 zone, "1970-01-01 08:00:00" gives "0". A missing or
            // unparsable value gives null.
            return ((long)(d - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalMilliseconds).ToString();
        }

        static string TradeStatus(string s)
        {
            // Folds Taobao trade states into the shorter codes; any state not listed, including
            // null, becomes UNKNOWN.
            switch (s)
            {
                case "TRADE_NO_CREATE_PAY": case "WAIT_BUYER_PAY": case "PAY_PENDING": return "UNPAID";
                case "WAIT_SELLER_SEND_GOODS": return "PAID";
                case "SELLER_CONSIGNED_PART": return "PART_SHIPPED";
                case "WAIT_BUYER_CONFIRM_GOODS": case "TRADE_BUYER_SIGNED": return "SHIPPED";
                case "TRADE_FINISHED": return "COMPLETE";
                case "TRADE_CLOSED": return "CLOSE";
                case "TRADE_CLOSED_BY_TAOBAO": return "CANCEL";
            }
            return "UNKNOWN";
        }

        static string RefundStatus(string s)
        {
            // WAIT_BUYER_RETURN_GOODS is passed through unchanged. Null and unlisted states, such
            // as CLOSED, become NO_REFUND.
            switch (s)
            {
                case "WAIT_SELLER_AGREE": case "WAIT_SELLER_CONFIRM_GOODS": return "REFUNDING";
                case "WAIT_BUYER_RETURN_GOODS": return s;
                case "SELLER_REFUSE_BUYER": return "REJECT_REFUNDED";
                case "SUCCESS": return "REFUNDED";
            }
            return "NO_REFUND";
        }

        /// <summary>淘宝交易 (taobao.trade.fullinfo.get 的 trade) 转为订单详情 content 项</summary>
        static JObject TradeContent(JToken t, string posCode)
        {
            // A field that is missing or JSON null reads as null; any other value is cast to a
            // string.
            Func<string, string> s = n => t[n] == null || t[n].Type == JTokenType.Null ? null : (string)t[n];
            // If orders.order is missing or not an array, lines is an empty array; a line without
            // num counts as 1.
            JToken orders = t.SelectToken("orders.order");
            var lines = new JArray((orders is JArray ? orders : new JArray()).Select(o => new JObject {
                ["refOlId"] = (string)o["oid"], ["refSkuId"] = (string)o["sku_id"], ["refundStatus"] = RefundStatus((string)o["refund_status"]),
                ["title"] = (string)o["title"], ["standards"] = (string)o["sku_properties_name"], ["picUrl"] = (string)o["pic_path"],
                ["price"] = (string)o["price"], ["num"] = o["num"] == null ? 1 : (int)o["num"] }));
            // refType is TMALL when type contains "tmall" in any case, otherwise TB, including
            // when type is missing. openBuyerId prefers buyer_open_uid, buyerMemo falls back to
            // buyer_message, and sellerMemo is "" when absent.
            return new JObject {
                ["refOid"] = s("tid"), ["refType"] = (s("type") ?? "").IndexOf("tmall", StringComparison.OrdinalIgnoreCase) != -1 ? "TMALL" : "TB",
                ["status"] = TradeStatus(s("status")), ["posCode"] = posCode, ["flag"] = t["seller_flag"] == null ? 0 : (int)t["seller_flag"],
                ["totalPrice"] = s("price"), ["discountFee"] = s("discount_fee"), ["totalFee"] = s("total_fee"), ["payment"] = s("payment"),
                ["orderTime"] = Stamp(t["created"]), ["payTime"] = Stamp(t["pay_time"]), ["modifyTime"] = Stamp(t["modified"]),
                ["finishTime"] = Stamp(t["end_time"]), ["shippingTime"] = Stamp(t["consign_time"]),
                ["openSellerNick"] = s("seller_nick"), ["openBuyerNick"] = s("buyer_nick"), ["openBuyerId"] = s("buyer_open_uid") ?? s("buyer_id"),
                ["receiverState"] = s("receiver_state"), ["receiverCity"] = s("receiver_city"), ["receiverTown"] = s("receiver_town"),
                ["receiverDistrict"] = s("receiver_district"), ["buyerMemo"] = s("buyer_memo") ?? s("buyer_message"), ["sellerMemo"] = s("seller_memo") ?? "",
                ["lines"] = lines };
        }

        /// <summary>
        /// 单笔交易详情, 返回 {response:{success,data:{content:[交易]}}}; 交易不在本地时逐个已授权店铺查找, 都找不到时 content 为空
        /// </summary>
        public static string API_TradeFullinfoGet(string tid)
        {
            // The trade's own shop is tried first, then every authorized shop. Empty and repeated
            // keys are dropped, so for a trade in shop A the list [kA, kA, kB] becomes [kA, kB].
            List<string> keys = new List<string>();
            CeErpTrade trade = CeErpTrade.Get(tid);
            if (trade != null) keys.Add(Session(tid, trade.posCode));
            keys.AddRange(taobaoHelper.ShopKeyDics.Values);
            string[] err = { "isv.trade-not-exist", "交易不存在" };
            foreach (string key in keys.Where(k => k != "").Distinct())
            {
                string raw = taobaoHelper.TradeFullinfoGet(key, tid);
                JObject jo = Parse(raw);
                // A reply that already has a top-level "response" is returned verbatim.
                if (jo != null && jo["response"] != null) return raw;
                JToken t = jo == null ? null : jo.SelectToken("trade_fullinfo_get_response.trade");
                // The first shop that returns a trade wins. The content's posCode is the session
                // key that found it, not the shop name.
                if (t != null)
                    return new JObject { ["response"] = new JObject { ["success"] = true, ["data"] = new JObject { ["content"] = new JArray(TradeContent(t, key)) } } }.ToString(Formatting.None);
                // The error from the latest failing shop is kept. A reply with neither a trade nor
                // error_response leaves the earlier error in place.
                err = TopError(jo, raw) ?? err;
            }
            // When every shop fails, or there is no key at all, the result is success false with
            // an empty content array.
            return new JObject { ["response"] = new JObject { ["success"] = false, ["errorCode"] = err[0], ["errorMsg"] = err[1],
                ["data"] = new JObject { ["content"] = new JArray() } } }.ToString(Formatting.None);
        }
        #endregion

        #region 电子面单
        /// <summary>
        /// 菜鸟标准打印模板 (第一个已授权店铺); 出错时返回 result{error_code,error_message,success:false}
        /// </summary>
        public static string API_PrintTemplate()
        {
            // An exception message becomes the raw text, so it reaches error_message through
            // TopError's unparsable branch.
            string shop = taobaoHelper.ShopKeyDics.Keys.FirstOrDefault();
            string raw = "";
            try { if (shop != null) raw = taobaoHelper.CainiaoCloudprintStdtemplatesGet(shop); }
            catch (Exception ex) { raw = ex.Message; }
            JObject jo = Parse(raw);
            // A null from TopError means the reply had no error, and it is returned verbatim.
            string[] err = shop == null ? new[] { "-1", "没有已授权的店铺" } : TopError(jo, raw);
            if (err == null) return raw;
            return new JObject { ["cainiao_cloudprint_stdtemplates_get_response"] = new JObject { ["result"] = new JObject {
                ["error_code"] = err[0], ["error_message"] = err[1], ["success"] = false } } }.ToString(Formatting.None);
        }

        /// <summary>快递公司的标准模板地址</summary>
        static string TemplateUrl(string cpCode)
        {
            // Fetches the template list again on every call. It takes the first
            // standard_template_result whose cp_code equals cpCode, then the first
            // standard_template_url beneath it; "" if none is found or the list came back as an
            // error.
            JObject jo = Parse(API_PrintTemplate());
            JToken r = jo == null ? null : jo.SelectTokens("$..standard_template_result[*]").FirstOrDefault(x => (string)x["cp_code"] == cpCode);
            JToken t = r == null ? null : r.SelectToken("$..standard_template_url");
            return t == null ? "" : (string)t;
        }

        /// <summary>
        /// 电子面单取号, 返回 {response:{success,data:{content:[{objectId,waybillCode,printData}]}}}; 失败返回 {success:false,errorCode,errorMsg}
        /// </summary>
        public static string API_GetWaybill(string cpCode, string ctid)
        {
            string raw = taobaoHelper.CainiaoWaybillIiGet(cpCode, TemplateUrl(cpCode), ctid);
            // An empty reply is reported as a missing order, with no parsing.
            if (raw == "") return ErrorJson("isv.trade-not-exist", "找不到订单" + ctid);
            JObject jo = Parse(raw);
            JArray content = new JArray();
            // Collects waybill_cloud_print_response nodes at any depth and flattens arrays, so a
            // single object and a list are handled alike.
            if (jo != null)
                foreach (JToken m in jo.SelectTokens("$..waybill_cloud_print_response").SelectMany(x => x is JArray ? x.Children() : (IEnumerable<JToken>)new[] { x }))
                {
                    // Each waybill is cached under its code with the cpCode and ctid of this call;
                    // a repeated code overwrites the older entry. The lock is needed because the
                    // static dictionary is shared by concurrent requests.
                    string code = (string)m["waybill_code"], pd = (string)m["print_data"] ?? "";
                    lock (waybills) waybills[code] = new[] { cpCode, ctid, pd };
                    content.Add(new JObject { ["objectId"] = (string)m["object_id"], ["waybillCode"] = code, ["printData"] = pd });
                }
            // If no waybill was found, the reply's error is used, else a generic message, and it
            // is returned in the flat ErrorJson shape.
            if (content.Count == 0)
            {
                string[] err = TopError(jo, raw) ?? new[] { "-1", "没有取到面单号" };
                return ErrorJson(err[0], err[1]);
            }
            return new JObject { ["response"] = new JObject { ["success"] = true, ["data"] = new JObject { ["content"] = content } } }.ToString(Formatting.None);
        }

        /// <summary>面单的 { cpCode, ctid, printData }: 先取本次取号的记录, 否则从订单与发货记录查</summary>
        static string[] Waybill(string code)
        {
            string[] w;
            // The cache is checked first, so print data from this process's own fetches needs no
            // query.
            lock (waybills) if (waybills.TryGetValue(code, out w)) return w;
            w = new[] { "", "", "" };
            // An empty code returns three empty strings without touching the database.
            if (code == "") return w;
            // Matches the code exactly against LastBillWaybillCode, or as a substring of OutSid,
            // and takes the newest row by ID. This yields the ctid and the courier code.
            DataTable dt = DbHelper.DbConn.ExecuteDataset(string.Format("select top 1 ctid,LastBillCpCode from CE_ErpTradeCell where LastBillWaybillCode='{0}' or OutSid like '%{0}%' order by ID desc", commonHelper.Q(code))).Tables[0];
            if (dt.Rows.Count > 0) { w[1] = dt.Rows[0]["ctid"].ToString(); w[0] = dt.Rows[0]["LastBillCpCode"].ToString(); }
            // The express records only fill fields that are still empty; their tid goes into the
            // ctid slot. Print data is left "" on this path, so PrintData must query for it.
            dt = DbHelper.DbConn.ExecuteDataset(string.Format("select top 1 tid,company_code from CE_ErpExpressInfo where out_sid like '%{0}%' order by ID desc", commonHelper.Q(code))).Tables[0];
            if (dt.Rows.Count > 0)
            {
                if (w[1] == "") w[1] = dt.Rows[0]["tid"].ToString();
                if (w[0] == "") w[0] = dt.Rows[0]["company_code"].ToString();
            }
            return w;
        }

        static string PrintData(string code, string cpCode)
        {
            string[] w = Waybill(code ?? "");
            string pd = w[2];
            string raw = "";
            // Only an empty print data triggers the query. The order id is used as object_id, and
            // the courier is the explicit cpCode if one was given, else the recorded one. The
            // first print_data anywhere in the reply is taken.
            if (pd == "")
            {
                raw = Top(SessionOfCtid(w[1]), "cainiao.waybill.ii.query.by.waybillcode",
                    new { param_list = new[] { new { object_id = w[1], cp_code = cpCode ?? w[0], waybill_code = code } } });
                JObject jo = Parse(raw);
                JToken t = jo == null ? null : jo.SelectToken("$..print_data");
                pd = t == null ? "" : (string)t;
            }
            // With no print data, the query's raw reply is returned so the caller can see the
            // error.
            return pd == "" ? raw : new JObject { ["waybillCode"] = code, ["printData"] = pd }.ToString(Formatting.None);
        }

        /// <summary>面单的加密打印数据 {waybillCode,printData}; 取不到时返回接口原文</summary>
        public static string API_GetPrintData(string waybillCode)
        {
            // A null cpCode means the courier recorded for the waybill is used.
            return PrintData(waybillCode, null);
        }

        /// <summary>顺丰 (丰桥 SFFQ-*) 面单的加密打印数据, 按快递公司 SF 查询</summary>
        public static string API_GetPrintData_SF(string waybillCode)
        {
            // Forces "SF" even when the record holds a code such as "SFFQ-LY".
            return PrintData(waybillCode, "SF");
        }

        /// <summary>
        /// 取消电子面单; 成功返回 "取消成功:" + 接口原文, 失败返回接口原文
        /// </summary>
        public static string API_CancelPrint(string waybillCode)
        {
            string[] w = Waybill(waybillCode ?? "");
            // The courier code comes from the record and is "" when the waybill is unknown; the
            // session comes from the order's shop.
            string raw = Top(SessionOfCtid(w[1]), "cainiao.waybill.ii.cancel", new { cp_code = w[0], waybill_code = waybillCode });
            if (!IsSuccess(Parse(raw))) return raw;
            // The cache entry is removed only after a successful cancel, so a failed cancel leaves
            // it available for printing or another attempt.
            lock (waybills) waybills.Remove(waybillCode);
            return "取消成功:" + raw;
        }
        #endregion
    }
}
