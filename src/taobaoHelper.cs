/*
 * Wraps calls to a Taobao API proxy and to an e-invoicing service behind static methods, plus a
 * daily refund import. Most Taobao calls share one path: a request object is serialized to JSON,
 * then URL-encoded or Base64-encoded, and placed after the header parameters from setParmsHead
 * (action, format, session key, a minute-based sign, item flag). That form body is POSTed to
 * api_url through the single shared tb_http, and the raw response body is returned unparsed.
 * Per-shop keys come from ShopKeyDics, which caches a shop-name-to-key map in a static field and
 * in Redis and fills it from the shop table. Invoice methods read bill and seller rows, build a
 * JSON order by hand, encrypt it and post it as the order field.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Data;
using System.IO;
using SQLData;
using SiteCore.Redis.erpRedis;

namespace SiteCore
{
    /// <summary>
    /// All members are static, so the key cache, its lock and the HTTP helper are shared by every
    /// caller in the process.
    /// </summary>
    public class taobaoHelper
    {
        /// <summary>
        /// Static field initializers run in declaration order, and auth_url concatenates this value
        /// at type initialization, so this field must stay above auth_url or the URL would be built
        /// with an empty client id.
        /// </summary>
        private static string appid = "YOUR_APP_KEY";
        private static string session_key = "";
        /// <summary>
        /// Computed once, when the type is first initialized, from webConfig.TaobaoApiUrl; a later
        /// change to that setting is not picked up while the process runs.
        /// </summary>
        static string api_url = webConfig.TaobaoApiUrl + "/taobaoapi";
        static string yun_api_url = webConfig.TaobaoApiUrl + "/taobaoapi";
        static string auth_url = "https://oauth.taobao.com/authorize?response_type=code&client_id=" + appid + "&redirect_uri=http://open.example/TaobaoTitle_Callback.aspx&view=web&state={1}";
        /// <summary>
        /// openTmc fills the placeholders in order: app key, session key, nick, topic list and
        /// sign; none of these values is URL-encoded before insertion.
        /// </summary>
        static string tmc_url = webConfig.TaobaoOpenUrl + "/api.aspx?action=openTmc&appkey={0}&SessionKey={1}&nick={2}&groupName=mirotec&topics={3}&sign={4}";
        /// <summary>
        /// Comma-separated topic names, sent as one query value in the TMC request.
        /// </summary>
        static string tmc_topics = "taobao_trade_TradeCreate,taobao_trade_TradeLogisticsAddressChanged,taobao_trade_TradeMemoModified,taobao_trade_TradeRated,taobao_trade_TradeBuyerPay,taobao_trade_TradeSuccess,taobao_trade_TradePartlyConfirmPay,taobao_trade_TradePartlyRefund,taobao_trade_TradeDelayConfirmPay,taobao_trade_TradeSellerShip,taobao_trade_TradeClose,taobao_trade_TradeCloseAndModifyDetailOrder,taobao_trade_TradeModifyFee";

        /// <summary>
        /// Process-wide map from shop name to key, filled lazily by ShopKeyDics; null or an empty
        /// map means the next read tries to reload it.
        /// </summary>
        private static Dictionary<string, string> _shopKeyDics = null;
        /// <summary>
        /// Lock object that serializes the database reload inside ShopKeyDics.
        /// </summary>
        private static readonly object shopkey_Flag = new object();
        /// <summary>
        /// One HttpHelper instance serves every request in this class, including the invoicing
        /// calls.
        /// </summary>
        private static HttpHelper tb_http = new HttpHelper();
        
        /// <summary>
        /// 拼接生成签名字符串
        /// </summary>
        /// <param name="parameters">请求参数集</param>
        /// <param name="secret">密钥</param>
        /// <param name="signMethod">加密方法</param>
        /// <returns></returns>
        private static string SignTopRequest(IDictionary<string, string> parameters, string secret, string signMethod)
        {
            // 第一步：把字典按Key的字母顺序排序
            IDictionary<string, string> sortParams = new SortedDictionary<string, string>(parameters, StringComparer.Ordinal);
            // Ordinal comparison sorts by character code, so uppercase keys come before lowercase
            // ones; for example "Z" sorts ahead of "a".
            IEnumerator<KeyValuePair<string, string>> dem = sortParams.GetEnumerator();
            // 第二步：把所有参数名和参数值串在一起
            StringBuilder query = new StringBuilder();
            // With md5 the secret is prepended here and appended again below, giving
            // secret+k1v1k2v2+secret. Any other non-hmac method value gets only the trailing
            // secret.
            if (signMethod == "md5")
            {
                query.Append(secret);
            }
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // Pairs with an empty key or an empty value are left out of the signed text
                // entirely, so adding them does not change the signature.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }

            byte[] bytes;

            // 第三步：使用MD5/HMAC加密
            if (signMethod == "hmac")
            {
                // HMAC
                HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(secret));
                // For hmac the secret serves only as the key and is not added to the hashed text.
                bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            }
            else
            {
                // MD5
                query.Append(secret);
                MD5 md5 = MD5.Create();
                bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            }
            // 第四步：把二进制转化为大写的十六进制(正确签名应该为32大写字符串，此方法需要时使用)
            StringBuilder result = new StringBuilder();
            // Each byte becomes two uppercase hex digits, so the 16-byte MD5 or HMAC-MD5 digest
            // yields a 32-character string.
            for (int i = 0; i < bytes.Length; i++)
            {
                result.Append(bytes[i].ToString("X2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// Hashes the string's bytes in Encoding.Default, the machine's default code page, so
        /// non-ASCII input can hash differently on differently configured machines. BitConverter
        /// separates the bytes with dashes; these are removed and the result is uppercased to 32
        /// hex characters.
        /// </summary>
        static string Md5(string s)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var result = md5.ComputeHash(Encoding.Default.GetBytes(s));
                var strResult = BitConverter.ToString(result);
                return strResult.Replace("-", "").ToUpper();
            }
        }

        /// <summary>
        /// Derives a sign that changes once a minute. Unix seconds are integer-divided by 60 and
        /// the secret is appended. The text is MD5-hashed, lowercased, hashed again and lowercased.
        /// For example, second counts 120 and 179 both give bucket 2 and therefore the same sign,
        /// while 180 gives bucket 3.
        /// </summary>
        public static string GetSign()
        {
           string a = "";
           a = Md5(Md5((DateTimeToUnixTime(DateTime.Now) / 60).ToString() + "YOUR_SIGN_SECRET").ToLower()).ToLower(); //MD5加密
           // The 32 lowercase hex characters become 32 bytes, which Base64-encode to a
           // 44-character value ending in one padding character.
           a = Convert.ToBase64String(Encoding.Default.GetBytes(a));
           return a;
        }

        /// <summary>
        /// Subtracts the epoch, converted to local time, from the given value, so a local DateTime
        /// such as DateTime.Now yields seconds since the Unix epoch; the int cast truncates
        /// fractional seconds.
        /// </summary>
        public static int DateTimeToUnixTime(DateTime dateTime)
        {
            return (int)(dateTime - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
        }

        /// <summary>
        /// Appends the common parameters of a proxied API call. The session value is added
        /// unencoded, and each call computes a fresh sign. It differs from setParmsHead2 only by
        /// the isItemApi=3 entry.
        /// </summary>
        private static void setParmsHead(string session, ref List<string> lst)
        {
            lst.Add("action=executeTopApi");
            lst.Add("format=1");
            lst.Add("SessionKey=" + session);
            lst.Add("sign=" + GetSign());
            lst.Add("isItemApi=3");
        }

        /// <summary>
        /// Same header as setParmsHead without the isItemApi parameter; the order of entries is
        /// otherwise identical.
        /// </summary>
        private static void setParmsHead2(string session, ref List<string> lst)
        {
            lst.Add("action=executeTopApi");
            lst.Add("format=1");
            lst.Add("SessionKey=" + session);
            lst.Add("sign=" + GetSign());
        }

        #region 接口逻辑部分==============================
        /// <summary>
        /// Returns the shop-name-to-key map, trying three sources in turn: the static field, the
        /// Redis entry erp_shpkey and finally the shop table.
        /// </summary>
        public static Dictionary<string, string> ShopKeyDics
        {
            get
            {
                // An empty cached map counts as missing. If the shop table has no qualifying rows,
                // the empty map written to Redis is read back on every access, because a non-null
                // empty result skips the database branch.
                if (_shopKeyDics == null || _shopKeyDics.Count < 1)
                {
                    _shopKeyDics = RedisHelper.StringGet<Dictionary<string, string>>("erp_shpkey");
                    // The Redis read happens outside the lock and only the database reload is
                    // serialized; the inner null check stops a thread that waited on the lock from
                    // reloading after the first thread has filled the field.
                    if (_shopKeyDics == null)
                    {
                        lock (shopkey_Flag)
                        {
                            if (_shopKeyDics == null)
                            {
                              

                                Dictionary<string, string> dics = new Dictionary<string, string>();
                                // Only shops with a non-empty taobao_user_id are loaded, since a
                                // NULL also fails the comparison. The stored value is the
                                // appsecret column, which callers pass on as the session key.
                                string sql = "select appsecret as skey,shopname as name from ce_erpshop where taobao_user_id<>''";
                               
                                DataTable dt = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                                if (dt!=null)
                                {
                                    foreach (DataRow r in dt.Rows)
                                    {
                                        // Dictionary.Add throws on a repeated shop name, so two
                                        // rows with the same shopname abort the load before
                                        // anything is written to Redis or the field.
                                        dics.Add(r["name"].ToString(), r["skey"].ToString());
                                    }
                                }

                                // The Redis copy expires after 10 hours, but once the static field
                                // holds a non-empty map it is kept for the life of the process and
                                // Redis is no longer consulted.
                                RedisHelper.StringSet("erp_shpkey", dics, TimeSpan.FromHours(10));//10小时
                                _shopKeyDics = dics;
                            }
                        }
                    }
                }

                return _shopKeyDics;
            }
        }


        /// <summary>
        /// 开启tmc推送
        /// </summary>
        public static bool openTmc(string sessionKey, string nick)
        {
            // The app key, session key, nick, topic list and sign are inserted into the query
            // string exactly as they are.
            string url = string.Format(tmc_url, appid, sessionKey, nick, tmc_topics, GetSign());

            HttpItem item = new HttpItem()
            {
                URL = url
            };

            var res = tb_http.GetHtml(item);
            string result = res.Html;
            // An empty body or the exact text True counts as success. Any other body returns false
            // and leaves the shop row unchanged.
            if(result=="" || result == "True")
            {
                //标记为已开启推送
                string sql = string.Format("update ce_erpshop set istmc=1 where appsecret='{0}' and taobao_user_nick='{1}'", (sessionKey ?? "").Replace("'", "''"), (nick ?? "").Replace("'", "''"));
                // Marks the shop by matching both its stored key and its nick, with single quotes
                // doubled so the values stay inside the SQL literals.
                DbHelper.DbConn.ExecuteNonQuery(sql);
                return true;
            }

            return false;
        }


        /// <summary>
        /// 单笔订单信息
        /// </summary>
        public static string TradeFullinfoGet(string sessionKey, string orderid)
        {
            // The comma-separated list names the trade fields requested; the order id is passed to
            // the request object alongside it.
            requestObj_trade_fullinfo_get obj = new requestObj_trade_fullinfo_get("seller_nick,buyer_nick,title,type,created,tid,seller_rate,buyer_flag,buyer_rate,status,payment,adjust_fee,post_fee,total_fee,pay_time,end_time,modified,consign_time,buyer_obtain_point_fee,point_fee,real_point_fee,received_payment,commission_fee,buyer_memo,seller_memo,alipay_no,alipay_id,buyer_message,pic_path,num_iid,num,price,buyer_alipay_no,receiver_name,receiver_state,receiver_city,receiver_district,receiver_address,receiver_zip,receiver_mobile,receiver_phone,seller_flag,seller_alipay_no,seller_mobile,seller_phone,seller_name,seller_email,available_confirm_fee,has_post_fee,timeout_action_time,snapshot_url,cod_fee,cod_status,shipping_type,trade_memo,is_3D,buyer_email,buyer_area,trade_from,is_lgtype,is_force_wlb,is_brand_sale,buyer_cod_fee,discount_fee,seller_cod_fee,express_agency_fee,invoice_name,service_orders,credit_cardfee,orders,trade_ext", orderid);
            string requestObjectStr = JsonConvert.SerializeObject(obj);
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=taobao.trade.fullinfo.get");
            // The JSON is URL-encoded because it travels as one form field value; an unencoded &
            // or = inside it would split the body into extra fields.
            lst.Add("requestObjectJson=" + HttpUtility.UrlEncode(requestObjectStr));

            // Every proxied call posts its parameters as a form body joined with &. The join adds
            // no encoding, so each caller must encode the request JSON itself.
            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            // The body is returned as received, with no check of HTTP status or error content;
            // callers must parse and inspect it.
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;


            return html;
        }

        /// <summary>
        /// 获取卖家已卖出的交易列表
        /// </summary>
        /// <returns></returns>
        public static string TradesSoldGet(string sessionKey)
        {
            // Only the field list is given, so any other query criteria come from the request
            // object's own defaults.
            requestObj_trades_sold obj = new requestObj_trades_sold("seller_nick,buyer_nick,title,type,created,tid,seller_rate,buyer_flag,buyer_rate,status,payment,adjust_fee,post_fee,total_fee,pay_time,end_time,modified,consign_time,buyer_obtain_point_fee,point_fee,real_point_fee,received_payment,commission_fee,buyer_memo,seller_memo,alipay_no,alipay_id,buyer_message,pic_path,num_iid,num,price,buyer_alipay_no,receiver_name,receiver_state,receiver_city,receiver_district,receiver_address,receiver_zip,receiver_mobile,receiver_phone,seller_flag,seller_alipay_no,seller_mobile,seller_phone,seller_name,seller_email,available_confirm_fee,has_post_fee,timeout_action_time,snapshot_url,cod_fee,cod_status,shipping_type,trade_memo,is_3D,buyer_email,buyer_area,trade_from,is_lgtype,is_force_wlb,is_brand_sale,buyer_cod_fee,discount_fee,seller_cod_fee,express_agency_fee,invoice_name,service_orders,credit_cardfee,orders,trade_ext");
            string requestObjectStr = JsonConvert.SerializeObject(obj);
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=taobao.trades.sold.get");
            lst.Add("requestObjectJson=" + HttpUtility.UrlEncode(requestObjectStr));

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;
          

            return html;
        }

        /// <summary>
        /// 查询卖家收到的退款列表
        /// </summary>
        /// <returns></returns>
        public static string RefundsReceiveGet(string sessionKey, DateTime stime,DateTime etime)
        {
            // The start and end times bound the refund query; their JSON form is decided by the
            // request object and the serializer.
            requestObj_refunds_receive_get obj = new requestObj_refunds_receive_get("refund_id,tid,title,buyer_nick,seller_nick,total_fee,status,created,refund_fee,oid,good_status,company_name,sid,payment,reason,desc,has_good_return,modified,order_status,refund_phase", stime,etime);
            string requestObjectStr = JsonConvert.SerializeObject(obj);
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=taobao.refunds.receive.get");
            lst.Add("requestObjectJson=" + HttpUtility.UrlEncode(requestObjectStr));

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;


            return html;
        }

        /// <summary>
        /// 定时获取退款并插入
        /// </summary>
        public static void GetAndHandleRefunds()
        {
            DateTime stime;
            DateTime etime;
            string sessionKey;
            string json;
            taoObj.Refunds_receive_get_response_Obj res;
            // Every shop row is read, including shops without a key; those missing from
            // ShopKeyDics are skipped inside the loop.
            string sql = "select * from CE_ErpShop";
            DataTable dtShop = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            if (dtShop.Rows.Count > 0)
            {
                foreach (DataRow item in dtShop.Rows)
                {
                    string shop_name = item["ShopName"].ToString();
                    // On a miss, TryGetValue sets sessionKey to null, which the next check turns
                    // into a skip, so a key left over from the previous shop is never reused.
                    ShopKeyDics.TryGetValue(shop_name, out sessionKey);
                    if (sessionKey == null || sessionKey == "")
                        continue;

                    // The window covers all of yesterday in local time, 00:00:00 to 23:59:59. It
                    // is recomputed for each shop, so a run that crosses midnight queries a
                    // different day for the later shops.
                    stime = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + " 00:00:00");
                    etime = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + " 23:59:59");

                    json = RefundsReceiveGet(sessionKey, stime, etime);

                    // The raw response is echoed to the console before any checks.
                    Console.WriteLine(json);

                    res = null;
                    // An empty response skips the shop without writing a log entry.
                    if (json == "")
                        continue;

                    try
                    {
                        // Re-encoding to UTF-8 and decoding through GetUTF8String2 drops a leading
                        // U+FEFF character, whose UTF-8 form is the three BOM bytes, so the
                        // deserializer starts at the first real JSON character.
                        json = GetUTF8String2(Encoding.UTF8.GetBytes(json));
                        res = JsonConvert.DeserializeObject<taoObj.Refunds_receive_get_response_Obj>(json);
                        // If any level of this path is missing from the parsed JSON, the null
                        // dereference throws and the catch below handles it.
                        List<taoObj.Refunds_receive_get_response_Obj.Refund> list = res.refunds_receive_get_response.refunds.refund;
                        foreach (var re in list)
                        {
                            BizCom.CeErpTradeRefund m = new BizCom.CeErpTradeRefund();
                            m.refund_id = re.refund_id;
                            m.tid = re.tid;
                            m.oid = re.oid;
                            m.created = re.created;
                            m.modified = re.modified;
                            m.status = re.status;
                            m.order_status = re.order_status;
                            m.good_status = re.good_status;
                            m.payment = re.payment;
                            m.refund_fee = re.refund_fee;
                            m.refund_phase = re.refund_phase;
                            m.reason = re.reason;
                            m.describe = re.desc;
                            m.buyer_nick = re.buyer_nick;
                            m.seller_nick = re.seller_nick;
                            m.total_fee = re.total_fee;
                            m.has_good_return = re.has_good_return;
                            // Every imported refund starts with RefundState 1. Each row is written
                            // by Create as soon as it is mapped, so refunds before a failing one
                            // in the list remain written.
                            m.RefundState = 1;
                            m.Create();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged per shop with its name, the response text and the
                        // exception message, and the loop then continues with the next shop.
                        BizCom.XLog.SaveLog(0, shop_name + "|refund|" + json + "|" + ex.Message);
                    }
                }
            }
        }


        /// <summary>
        /// Decodes UTF-8 bytes and drops a leading byte order mark; null input returns null.
        /// </summary>
        public static string GetUTF8String2(byte[] buffer)
        {
            if (buffer == null) return null;
            // Buffers of three bytes or fewer skip the BOM check, so a buffer holding exactly the
            // three BOM bytes decodes to a single U+FEFF character.
            if (buffer.Length <= 3)
            {
                return Encoding.UTF8.GetString(buffer);
            }

            byte[] bom = new byte[3] { 0xEF, 0xBB, 0xBF };
            if (buffer[0] == bom[0] && buffer[1] == bom[1] && buffer[2] == bom[2])
            {
                // Example: EF BB BF 7B 7D skips the first three bytes and yields {}.
                return new UTF8Encoding(false).GetString(buffer, 3, buffer.Length - 3);
            }

            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// 查询物流公司ID编码列表
        /// </summary>
        /// <returns></returns>
        public static string LogisticsCompaniesGet()
        {
            // Uses the key fixed in this method rather than one looked up per shop, so this call
            // does not touch ShopKeyDics.
            string sessionKey = "YOUR_SESSION_KEY";//授权token
            requestObj_logistics_companies_get obj = new requestObj_logistics_companies_get("id,code,name,reg_mail_no");
            string requestObjectStr = JsonConvert.SerializeObject(obj);
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=taobao.logistics.companies.get");
            lst.Add("requestObjectJson=" + HttpUtility.UrlEncode(requestObjectStr));

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;

            return html;
        }

        /// <summary>
        /// 获取电子面单余额
        /// </summary>
        /// <returns></returns>
        public static string TaobaoWlbWaybillISearch()
        {
            // The indexer throws KeyNotFoundException when the fixed shop name is not in the map.
            // The value found is then passed as the session key.
            string sellerNick = ShopKeyDics["芳儒旗舰店"];
            requestObj_taobao_wlb_waybill_i_search obj = new requestObj_taobao_wlb_waybill_i_search();
            string requestObjectStr = JsonConvert.SerializeObject(obj);
            // Wraps the JSON as a string value by escaping only double quotes; a serialized
            // {"a":1} becomes {"WaybillApplyRequest":"{\"a\":1}"}.
            requestObjectStr = "{\"WaybillApplyRequest\":\"" + requestObjectStr.Replace("\"", "\\\"") + "\"}";
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sellerNick, ref lst);
            lst.Add("methodName=taobao.wlb.waybill.i.search");
            // This request is Base64-encoded from UTF-8 instead of URL-encoded, and it is paired
            // with base64=1, as in the other Base64 calls in this class.
            lst.Add("requestObjectJson=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(requestObjectStr)));
            lst.Add("base64=1");

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;

            return html;
        }

        /// <summary>
        /// 获取打印模板
        /// </summary>
        /// <param name="sellerNick"></param>
        /// <returns></returns>
        public static string CainiaoCloudprintStdtemplatesGet(string sellerNick)
        {
            // Throws KeyNotFoundException for a seller nick that is not in the map.
            string sessionKey = ShopKeyDics[sellerNick];
            // Reuses the waybill search request type, serialized without the string wrapper that
            // TaobaoWlbWaybillISearch adds.
            requestObj_taobao_wlb_waybill_i_search obj = new requestObj_taobao_wlb_waybill_i_search();
            string requestObjectStr = JsonConvert.SerializeObject(obj);

            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=cainiao.cloudprint.stdtemplates.get");
            lst.Add("requestObjectJson=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(requestObjectStr)));
            lst.Add("base64=1");

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;

            return html;
        }

        /// <summary>
        /// 获取打印数据
        /// </summary>
        /// <param name="cpcode"></param>
        /// <param name="tempUrl"></param>
        /// <param name="ctid"></param>
        /// <returns></returns>
        public static string CainiaoWaybillIiGet(string cpcode, string tempUrl,string ctid)
        {
            // The ctid is embedded as a SQL literal with single quotes doubled; a null ctid
            // becomes an empty string.
            string sql= "select * from view_erptradecell where ctid='"+(ctid ?? "").Replace("'", "''")+"'";
            DataTable dt = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            if (dt!=null && dt.Rows.Count > 0)
            {
                // Only the first matching row is used. Its seller_nick selects the key and must
                // exist in the map, or the indexer throws.
                DataRow dr = dt.Rows[0];
                string sellerNick = dr["seller_nick"].ToString();
                string sessionKey = ShopKeyDics[sellerNick];

                // The sender's name, phone and address are fixed in the code. The trade id fills
                // both the order id and the object list, the package holds one item of quantity 1,
                // and the recipient comes from the row's receiver name, mobile, state, city and
                // address columns.
                requestObj_cainiao_waybill_ii_get obj = new requestObj_cainiao_waybill_ii_get(cpcode,
                    new requestParamsWaybillCloudPrintApplyNewRequest_sender("李先生", "13800000000", 
                    new requestParamsWaybillCloudPrintApplyNewRequest_sender_address("示例省", "示例市", "示例区示例路1号")),
                    new requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info(dr["tid"].ToString(), tempUrl, 2201404768885,
                    new requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_object_list_information("TB", dr["tid"].ToString()), 
                    new requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info(new requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info_item(1, "印刷品")),
                    new requestParamsWaybillCloudPrintApplyNewRequest_recipient(dr["receiver_name"].ToString(), dr["receiver_mobile"].ToString(), 
                    new requestParamsWaybillCloudPrintApplyNewRequest_sender_address(dr["receiver_state"].ToString(), dr["receiver_city"].ToString(), dr["receiver_address"].ToString())))
                    );
                string requestObjectStr = JsonConvert.SerializeObject(obj);
                // As in TaobaoWlbWaybillISearch, the JSON becomes a quoted string under
                // ParamWaybillCloudPrintApplyNewRequest before Base64 encoding.
                requestObjectStr = "{\"ParamWaybillCloudPrintApplyNewRequest\":\"" + requestObjectStr.Replace("\"", "\\\"") + "\"}";



                List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
                setParmsHead(sessionKey, ref lst);
                lst.Add("methodName=cainiao.waybill.ii.get");
                lst.Add("requestObjectJson=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(requestObjectStr)));
                lst.Add("base64=1");

                HttpItem item = new HttpItem()
                {
                    URL = api_url,//URL     必需项  
                    Method = "POST",//URL     可选项 默认为Get  
                    ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                    Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
                };
                HttpResult result = tb_http.GetHtml(item);
                string html = result.Html;

                return html;
            }


            // When no row matches, an empty string is returned without calling the API.
            return "";
        }



        /// <summary>
        /// 深度兼容各种发货场景
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="orderid"></param>
        /// <returns></returns>
        public static string LogisticsOnlineSend(string sessionKey, string orderid, string comCode, string outSid)
        {
            // The order id, company code and waybill number go into the request object in that
            // order; the response body is returned as is.
            requestObj_logistics_online_send obj = new requestObj_logistics_online_send(orderid, comCode, outSid);
            string requestObjectStr = JsonConvert.SerializeObject(obj);
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=taobao.logistics.online.send");
            lst.Add("requestObjectJson=" + HttpUtility.UrlEncode(requestObjectStr));

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;


            return html;
        }

        /// <summary>
        /// 添加/更新交易备注
        /// </summary>
        /// <param name="atid"></param>
        /// <param name="sellerNick"></param>
        /// <param name="aflag"></param>
        /// <param name="amemo"></param>
        public static string TradeMemoUpdate(string atid, string sellerNick, int aflag, string amemo)
        {
            // The memo is URL-encoded here, and the whole JSON is URL-encoded again below. After
            // the form body is decoded once, the JSON still holds the memo in URL-encoded form;
            // for example, a space arrives as +.
            string memo = HttpUtility.UrlEncode(amemo);
            // Throws KeyNotFoundException when the seller nick is not in the map.
            string sessionKey = ShopKeyDics[sellerNick];

            object obj = null;
            // amemo must be non-null. An empty memo selects the second request type, which is
            // built from tid and flag only.
            if (amemo.Length > 0)
            {
                requestObj_trade_memo_update obj1 = new requestObj_trade_memo_update(atid, aflag, memo);
                obj = obj1;
            }
            else
            {
                requestObj_trade_memo_update2 obj1 = new requestObj_trade_memo_update2(atid, aflag);
                obj = obj1;
            }
            string requestObjectStr = JsonConvert.SerializeObject(obj);
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=taobao.trade.memo.update");
            lst.Add("requestObjectJson=" + HttpUtility.UrlEncode(requestObjectStr));

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            // Only this method sets PostEncoding explicitly; the other calls rely on the helper's
            // default.
            item.PostEncoding = System.Text.Encoding.UTF8;//默认的编码就是UTF-8.
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;
            
            return html;
        }

        /// <summary>
        /// 开票
        /// </summary>
        /// <returns></returns>
        public static string invoicing(string id, int comid, string clerkname, string billOrderId,int curTag,int maxCount, int isAllInfo = 0)
        {
            // id must parse as an integer, which also keeps the SQL literal numeric. A missing
            // bill row or seller row returns the text error instead of throwing.
            string sql = "select * from view_ErpBill where id=" + Convert.ToInt32(id).ToString();
            DataTable dt = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            if(dt.Rows.Count == 0)
            {
                return "error";
            }
            DataRow r0 = dt.Rows[0];
            // comid selects the seller's invoicing record, which supplies the split limit, the tax
            // rate, the BillKey identity and the seller's bank, phone, address, tax number and
            // payee.
            string sql2 = "select * from CE_ErpInvoicingInfo where id=" + comid;
            DataTable dt2 = DbHelper.DbConn.ExecuteDataset(sql2).Tables[0];
            if (dt2.Rows.Count == 0)
            {
                return "error";
            }
            DataRow r = dt2.Rows[0];

            // Maps invoice type and delivery type to the invoice line code. Any combination other
            // than the four listed keeps p.
            string invoiceLine = "p";
            if (r0["type"].ToString() == "普通发票" && r0["sendType"].ToString() == "电子发票")
            {
                invoiceLine = "p";
            }
            if (r0["type"].ToString() == "普通发票" && r0["sendType"].ToString() == "纸质发票")
            {
                invoiceLine = "c";
            }
            if (r0["type"].ToString() == "专用发票" && r0["sendType"].ToString() == "电子发票")
            {
                invoiceLine = "b";
            }
            if (r0["type"].ToString() == "专用发票" && r0["sendType"].ToString() == "纸质发票")
            {
                invoiceLine = "s";
            }

            //#产品名称
            string goodsname = r0["ProductName"].ToString();
            // The name mapping runs before the product code check below, so the mapped names are
            // what get sent and compared.
            if (goodsname == "不干胶")
            {
                goodsname = "不干胶贴纸";
            }
            if (goodsname == "滴塑")
            {
                goodsname = "滴塑不干胶";
            }

           
            decimal price = Convert.ToDecimal(r0["price"]);

            //# 根据开票金额拆分开票
            decimal limit = Convert.ToDecimal(r["LimitPrice"]);

            // Splits a bill into maxCount invoices, with curTag counting from 0. Every invoice but
            // the last carries exactly the limit and the last carries the remainder. Example:
            // price 2500, limit 1000 and maxCount 3 give 1000, 1000 and 2500 - 1000*2 = 500.
            if (curTag < maxCount - 1)
            {
                price = limit;
            }
            else
            {
                price = price - limit * curTag;
            }
            

            string message = "";

            // One default product code is used for every product except the name 设计费, which gets
            // its own code.
            string spbm = "106020199";
            if (goodsname == "设计费")
            {
                spbm = "304030199";
            }

            // A stored 0 in these columns means no value and is sent as empty text.
            string telephone = r0["phone"].ToString() == "0" ? "" : r0["phone"].ToString();
            string address = r0["address"].ToString() == "0" ? "" : r0["address"].ToString();
            string account = r0["bank"].ToString() == "0" ? "" : r0["bank"].ToString();
            string account2 = r0["bankac"].ToString() == "0" ? "" : r0["bankac"].ToString();

            string taxid = r0["tax"].ToString();
            if (taxid == "0")
            {
                taxid = "";
            }
            //count
            var count = Convert.ToInt32(r0["num"]);
            //unit
            var unit = Convert.ToString(r0["unit"]);

            //清除字段内容  (没有开票资料 可以用)
            if (isAllInfo == 0)
            {
                // When isAllInfo is 0, the buyer phone, address and bank fields are blanked; the
                // later phone field reads the raw column, so that clearing does not affect it.
                telephone = "";
                address = "";
                account2 = "";
                account = "";
            }


            //税率
            decimal taxrate = Convert.ToDecimal(r["taxrate"]);
            string MMMDD = "";
            // Compares the column's text, so the tax-exempt markers are used only when the rate
            // renders exactly as 0; other text, such as 0.00, takes the normal branch.
            if (r["taxrate"].ToString() == "0")
            {
                //免税
                MMMDD = "\"yhzcbs\":\"1\",\"zzstsgl\":\"免税\",\"lslbs\":\"1\",";
            }
            else
            {
                MMMDD = "\"yhzcbs\":\"0\",\"zzstsgl\":\"\",\"lslbs\":\"\",";
            }

            string bizdata;
            // With a positive quantity the detail line is sent as quantity and unit price;
            // otherwise it is sent as total, tax-free amount and tax.
            if (count > 0)
            {
                var unitPrice = price / count;
                // Convert.ToInt64 rounds to the nearest integer, with halves going to even, so the
                // unit price keeps six decimals. Example: 1000 over 3 units gives 333333333.33
                // before rounding and 333.333333 after.
                var jiaoyan1 = Convert.ToInt64(unitPrice * 1000000);
                decimal finalUnitPrice = (jiaoyan1 * 1.0M) / 1000000;
                //#含税标志+价格
                bizdata = "{\"identity\":\"" + r["BillKey"].ToString() + "\",\"order\":{\"buyername\":\""
                + HttpUtility.JavaScriptStringEncode(r0["title"].ToString()) + "\",\"taxnum\":\"" + taxid + "\",\"address\":\""
                + HttpUtility.JavaScriptStringEncode(address) + "\",\"account\":\"" + account + account2 + "\",\"telephone\":\"" + telephone + "\",\"orderno\":\""
                + billOrderId + "\",\"invoicedate\":\""
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"clerk\":\"" + HttpUtility.JavaScriptStringEncode(clerkname)
                + "\",\"saleaccount\":\"" + r["Bank"].ToString() + r["BankAcc"].ToString() + "\",\"salephone\":\""
                + r["Phone"].ToString() + "\",\"saleaddress\":\"" + r["Address"].ToString() + "\",\"saletaxnum\":\""
                + r["Tax"].ToString() + "\",\"kptype\":\"1\",\"message\":\"" + message + "\",\"payee\":\""
                + r["legal"].ToString() + "\",\"checker\":\"王小明\",\"tsfs\":\"0\",\"email\":\"" + r0["email"].ToString()
                + "\",\"phone\":\"" + r0["phone"].ToString() + "\",\"dkbz\":\"0\",\"invoiceLine\":\"" + invoiceLine
                + "\",\"detail\":[{\"goodsname\":\"" + goodsname + "\",\"hsbz\":\"1\",\"taxrate\":\"" + r["taxrate"].ToString()
                + "\"," + MMMDD + "\"num\":\"" + count.ToString() + "\",\"price\":\"" + finalUnitPrice.ToString() + "\",\"spec\":\"\",\"unit\":\"" + unit
                + "\",\"spbm\":\"" + spbm + "\",\"zxbm\":\"\",\"fphxz\":\"0\",\"kce\":\"\"}]}}";
            }
            else
            {
                // Backs the tax out of a tax-inclusive amount, rounded to cents through
                // Convert.ToInt32, so a tax above 21474836.47 overflows and throws. Example: 1130
                // at rate 0.13 gives 1130*0.13/1.13 = 130.00 tax and 1000.00 tax-free.
                var taxame = price * taxrate / (1M + taxrate);
                var jiaoyan1 = Convert.ToInt32(taxame * 100);
                decimal taxa = (jiaoyan1 * 1.0M) / 100;
                var jiaoyan2 = price - taxa; //税前金额
               
                //#含税标志+价格
                bizdata = "{\"identity\":\"" + r["BillKey"].ToString() + "\",\"order\":{\"buyername\":\""
                + HttpUtility.JavaScriptStringEncode(r0["title"].ToString()) + "\",\"taxnum\":\"" + taxid + "\",\"address\":\""
                + HttpUtility.JavaScriptStringEncode(address) + "\",\"account\":\"" + account + account2 + "\",\"telephone\":\"" + telephone + "\",\"orderno\":\""
                + billOrderId + "\",\"invoicedate\":\""
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"clerk\":\"" + HttpUtility.JavaScriptStringEncode(clerkname)
                + "\",\"saleaccount\":\"" + r["Bank"].ToString() + r["BankAcc"].ToString() + "\",\"salephone\":\""
                + r["Phone"].ToString() + "\",\"saleaddress\":\"" + r["Address"].ToString() + "\",\"saletaxnum\":\""
                + r["Tax"].ToString() + "\",\"kptype\":\"1\",\"message\":\""
                + message + "\",\"payee\":\""
                + r["legal"].ToString() + "\",\"checker\":\"王小明\",\"tsfs\":\"0\",\"email\":\""
                + r0["email"].ToString()
                + "\",\"phone\":\"" + r0["phone"].ToString() + "\",\"dkbz\":\"0\",\"invoiceLine\":\"" + invoiceLine
                + "\",\"detail\":[{\"goodsname\":\"" + goodsname + "\",\"hsbz\":\"1\",\"taxrate\":\""
                + r["taxrate"].ToString()
                + "\"," + MMMDD + "\"taxamt\":\"" + price.ToString() + "\",\"taxfreeamt\":\"" + jiaoyan2.ToString()
                + "\",\"tax\":\"" + taxa.ToString() + "\",\"spec\":\"\",\"spbm\":\"" + spbm + "\",\"zxbm\":\"\",\"fphxz\":\"0\",\"kce\":\"\"}]}}";
            }


            // The JSON is built by concatenation, and only the buyer name, buyer address and clerk
            // pass through JavaScriptStringEncode. The finished text is encrypted, then posted as
            // the order form field.
            bizdata = nuonuo.DESDZFP.Encrypt(bizdata);

            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            lst.Add("order=" + bizdata);

            HttpItem item = new HttpItem()
            {
                URL = webConfig.NuonuoUrl + "/shop/buyer/allow/cxfKp/cxfServerKpOrderSync.action",//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            // The invoicing service's reply is returned unparsed.
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;

            return html;
        }

        /// <summary>
        /// 查询发票
        /// </summary>
        /// <returns></returns>
        public static string get_invoicing(string id, string billOrderId)
        {
            // Reads the bill only for its BillKey identity; an id with no row returns the text
            // error.
            string sql = "select * from view_ErpBill where id=" + Convert.ToInt32(id).ToString();
            DataTable dt = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return "error";
            }
            DataRow r = dt.Rows[0];

            // Queries a single order number, billOrderId, sent as a one-element array.
            string bizdata = "{\"identity\":\"" + r["BillKey"].ToString() + "\",\"orderno\":[\"" + billOrderId + "\"]}";
           
            bizdata = nuonuo.DESDZFP.Encrypt(bizdata);

            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            lst.Add("order=" + bizdata);

            HttpItem item = new HttpItem()
            {
                URL = webConfig.NuonuoUrl + "/shop/buyer/allow/ecOd/queryElectricKp.action",//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;

            return html;
        }

        /// <summary>
        /// 全额作废发票
        /// </summary>
        /// <returns></returns>
        public static string cancel_invoicing(int id)
        {
            // id is an int, so the SQL literal needs no escaping.
            string sql = "select * from view_ErpBill where id=" + id.ToString();
            DataTable dt = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return "error";
            }
            DataRow r = dt.Rows[0];

            // The invoice code, number and serial are read from the bill row's fpdm, fphm and
            // fplsh columns, so the cancel request refers to whatever invoice those columns
            // currently hold.
            string bizdata = "{\"identity\":\"" + r["BillKey"].ToString() + "\",\"order\": {\"fpdm\":\"" + r["fpdm"].ToString() + "\",\"fphm\":\"" + r["fphm"].ToString() + "\",\"fpqqlsh\":\"" + r["fplsh"].ToString() + "\"}} ";
            bizdata = nuonuo.DESDZFP.Encrypt(bizdata);
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            lst.Add("order=" + bizdata);

            HttpItem item = new HttpItem()
            {
                URL = webConfig.NuonuoUrl + "/shop/buyer/allow/cxfKp/invalidInvoice.action",//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;

            return html;
        }

        /// <summary>
        /// 开红票
        /// </summary>
        /// <returns></returns>
        public static string invoicing_red(int id,  string clerkname, string billOrderId,string curfpdm,string curfphm, int curTag, int maxCount)
        {
            // Builds a negative invoice that refers to an issued one by curfpdm and curfphm.
            // Unlike invoicing, the seller record is chosen by the bill's comId column rather than
            // by a parameter.
            string sql = "select * from view_ErpBill where id=" + id.ToString();
            DataTable dt = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return "error";
            }
            DataRow r0 = dt.Rows[0];

            string sql2 = "select * from CE_ErpInvoicingInfo where id=" + Convert.ToInt32(r0["comId"]).ToString();
            DataTable dt2 = DbHelper.DbConn.ExecuteDataset(sql2).Tables[0];
            if (dt2.Rows.Count == 0)
            {
                return "error";
            }
            DataRow r = dt2.Rows[0];

            //#产品名称
            string goodsname = r0["ProductName"].ToString();
            if (goodsname == "不干胶")
            {
                goodsname = "不干胶贴纸";
            }
            if (goodsname == "滴塑")
            {
                goodsname = "滴塑不干胶";
            }

            decimal price = Convert.ToDecimal(r0["price"]);
            string spbm = "106020199";
            if (goodsname == "设计费")
            {
                spbm = "304030199";
            }

            //# 根据开票金额拆分开票
            decimal limit = Convert.ToDecimal(r["LimitPrice"]);

            // Uses the same split rule as invoicing, so the same curTag and maxCount give the same
            // portion of the bill total.
            if (curTag < maxCount - 1)
            {
                price = limit;
            }
            else
            {
                price = price - limit * curTag;
            }

            // The message names the original invoice code and number, which the request also
            // repeats in its fpdm and fphm fields.
            string message = "对应正数发票代码:" + curfpdm +"号码:"+ curfphm;
            string invoiceLine = "p";
            if (r0["type"].ToString() == "普通发票" && r0["sendType"].ToString() == "电子发票")
            {
                invoiceLine = "p";
            }
            if (r0["type"].ToString() == "普通发票" && r0["sendType"].ToString() == "纸质发票")
            {
                invoiceLine = "c";
            }
            if (r0["type"].ToString() == "专用发票" && r0["sendType"].ToString() == "电子发票")
            {
                invoiceLine = "b";
            }
            if (r0["type"].ToString() == "专用发票" && r0["sendType"].ToString() == "纸质发票")
            {
                invoiceLine = "s";
            }

            string bizdata;

            string telephone = "";
            //count
            var count = Convert.ToInt32(r0["num"]);

            telephone = r0["phone"].ToString() == "0" ? "" : r0["phone"].ToString();
            string address = r0["address"].ToString() == "0" ? "" : r0["address"].ToString();
            string account = r0["bankac"].ToString() == "0" ? "" : r0["bankac"].ToString();

            //unit
            var unit = Convert.ToString(r0["unit"]);

            string taxid = r0["tax"].ToString();
            if (taxid == "0")
            {
                taxid = "";
            }



            //税率
            decimal taxrate = Convert.ToDecimal(r["taxrate"]);
            string MMMDD = "";
            if (r["taxrate"].ToString() == "0")
            {
                //免税
                MMMDD = "\"yhzcbs\":\"1\",\"zzstsgl\":\"免税\",\"lslbs\":\"1\",";
            }
            else
            {
                MMMDD = "\"yhzcbs\":\"0\",\"zzstsgl\":\"\",\"lslbs\":\"\",";
            }

            // Here kptype is 2 instead of 1, and the buyer address, account and telephone are sent
            // empty.
            if (count > 0)
            {
                // The quantity is negated while the unit price stays positive. Example: a total of
                // 200 over 5 units sends num -5 and price 40.
                var unitPrice = price / count;
                var jiaoyan1 = Convert.ToInt64(unitPrice * 1000000);
                decimal finalUnitPrice = (jiaoyan1 * 1.0M) / 1000000;
                //#含税标志+价格
                bizdata = "{\"identity\":\"" + r["BillKey"].ToString() + "\",\"order\":{\"buyername\":\""
                + HttpUtility.JavaScriptStringEncode(r0["title"].ToString()) + "\",\"taxnum\":\"" + taxid + "\",\"address\":\""
                + "\",\"account\":\"" + "\",\"telephone\":\"" + "\",\"orderno\":\""
                + billOrderId + "\",\"invoicedate\":\""
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"clerk\":\"" + HttpUtility.JavaScriptStringEncode(clerkname)
                + "\",\"saleaccount\":\"" + r["Bank"].ToString() + r["BankAcc"].ToString() + "\",\"salephone\":\""
                + r["Phone"].ToString() + "\",\"saleaddress\":\"" + r["Address"].ToString() + "\",\"saletaxnum\":\""
                + r["Tax"].ToString() + "\",\"kptype\":\"2\",\"message\":\"" + message + "\",\"fphm\":\"" + curfphm
                + "\" ,\"fpdm\":\""+curfpdm + "\" ,\"payee\":\""
                + r["legal"].ToString() + "\",\"checker\":\"王小明\",\"tsfs\":\"0\",\"email\":\"" + r0["email"].ToString()
                + "\",\"phone\":\"" + r0["phone"].ToString() + "\",\"dkbz\":\"0\",\"invoiceLine\":\"" + invoiceLine
                + "\",\"detail\":[{\"goodsname\":\"" + goodsname + "\",\"hsbz\":\"1\",\"taxrate\":\"" + r["taxrate"].ToString()
                + "\"," + MMMDD + "\"num\":\"" + (count * -1).ToString() + "\",\"price\":\"" + finalUnitPrice.ToString() + "\",\"spec\":\"\",\"unit\":\"" + unit
                + "\",\"spbm\":\"" + spbm + "\",\"zxbm\":\"\",\"fphxz\":\"0\",\"kce\":\"\"}]}}";
            }
            else
            {
                // The amounts are computed as positive values and negated in the JSON. Example:
                // 1130 at 0.13 sends taxamt -1130, taxfreeamt -1000 and tax -130.
                var taxame = price * taxrate / (1M + taxrate);
                var jiaoyan1 = Convert.ToInt32(taxame * 100);
                decimal taxa = (jiaoyan1 * 1.0M) / 100;
                var jiaoyan2 =price - taxa; //税前金额

                //#含税标志+价格
                bizdata = "{\"identity\":\"" + r["BillKey"].ToString() + "\",\"order\":{\"buyername\":\""
                + HttpUtility.JavaScriptStringEncode(r0["title"].ToString()) + "\",\"taxnum\":\"" + taxid + "\",\"address\":\""
                + "\",\"account\":\"" + "\",\"telephone\":\"" + "\",\"orderno\":\""
                + billOrderId + "\",\"invoicedate\":\""
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"clerk\":\"" + HttpUtility.JavaScriptStringEncode(clerkname)
                + "\",\"saleaccount\":\"" + r["Bank"].ToString() + r["BankAcc"].ToString() + "\",\"salephone\":\""
                + r["Phone"].ToString() + "\",\"saleaddress\":\"" + r["Address"].ToString() + "\",\"saletaxnum\":\""
                + r["Tax"].ToString() + "\",\"kptype\":\"2\",\"message\":\""
                + message + "\",\"fphm\":\"" + curfphm
                + "\" ,\"fpdm\":\"" + curfpdm + "\" ,\"payee\":\""
                + r["legal"].ToString() + "\",\"checker\":\"王小明\",\"tsfs\":\"0\",\"email\":\""
                + r0["email"].ToString()
                + "\",\"phone\":\"" + r0["phone"].ToString() + "\",\"dkbz\":\"0\",\"invoiceLine\":\"" + invoiceLine
                + "\",\"detail\":[{\"goodsname\":\"" + goodsname + "\",\"hsbz\":\"1\",\"taxrate\":\""
                + r["taxrate"].ToString()
                + "\"," + MMMDD + "\"taxamt\":\""
                 + (price * -1).ToString() + "\",\"taxfreeamt\":\"" + (jiaoyan2 * -1).ToString()
                + "\",\"tax\":\"" + (taxa * -1).ToString() + "\",\"spec\":\"\",\"spbm\":\"" + spbm + "\",\"zxbm\":\"\",\"fphxz\":\"0\",\"kce\":\"\"}]}}";
            }

            // Encrypted and posted to the same endpoint as invoicing; the reply is returned
            // unparsed.
            bizdata = nuonuo.DESDZFP.Encrypt(bizdata);

            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            lst.Add("order=" + bizdata);

            HttpItem item = new HttpItem()
            {
                URL = webConfig.NuonuoUrl + "/shop/buyer/allow/cxfKp/cxfServerKpOrderSync.action",//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;

            return html;
        }

        /// <summary>
        /// 测试菜鸟单据
        /// </summary>
        public static string cainiao_test(string sessionKey)
        {
            // Sends an empty JSON object with no URL or Base64 encoding and without base64=1,
            // unlike CainiaoCloudprintStdtemplatesGet.
            List<string> lst = new List<string>();//中文接口参数要用HttpUtility.UrlEncode转码再组织数据
            setParmsHead(sessionKey, ref lst);
            lst.Add("methodName=cainiao.cloudprint.stdtemplates.get");
            lst.Add("requestObjectJson={}");

            HttpItem item = new HttpItem()
            {
                URL = api_url,//URL     必需项  
                Method = "POST",//URL     可选项 默认为Get  
                ContentType = "application/x-www-form-urlencoded",//返回类型    可选项 有默认值  
                Postdata = string.Join("&", lst.ToArray())//Post数据   可选项GET时不需要写  
            };
            HttpResult result = tb_http.GetHtml(item);
            string html = result.Html;


            return html;
        }

        /// <summary>
        /// Fetches a fixed local URL. The replacements remove CRLF pairs and tabs, so a lone
        /// newline stays in the returned text.
        /// </summary>
        public static string test()
        {
            HttpItem item = new HttpItem()
            {
                URL = "http://localhost:911/data/demo_print.txt",
                Encoding = System.Text.Encoding.UTF8,//默认编码为UTF-8  
                ContentType = "application/json"
            };
            HttpResult result = tb_http.GetHtml(item);
            return result.Html.Replace("\r\n","").Replace("\t","");
        }

        #endregion
    }
}
