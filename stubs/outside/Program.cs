// Stand-in for the outside servers the site calls (Taobao TOP proxy and TMC opener, design-work system, Nuonuo e-invoice, supplier cancel, WeChat, Cainiao LINK, form/data platform): one HTTP service doing each call's work on the state it keeps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutsideStandIn
{
    class Req
    {
        public string Method, Path, Body;
        public Dictionary<string, string> Q, F;
        public JObject Json;
        public string Get(string k) { string v; return F.TryGetValue(k, out v) || Q.TryGetValue(k, out v) ? v : null; }
        public JObject Data() { return Json ?? JObject.FromObject(F); }
    }

    static class Program
    {
        static JObject S = (JObject)J(InitialState); // all state (GET /_state)
        static JArray Calls = new JArray(); // every request received (GET /_calls)
        static JObject Call;         // the call being handled
        static int Seq;
        static readonly Dictionary<string, string> SeedKeys = new Dictionary<string, string> {
            { "trades", "tid" }, { "refunds", "refund_id" }, { "shops", "nick" }, { "companies", "code" }, { "accounts", "cp_code" },
            { "supplierOrders", "LTOrderId" }, { "designOrders", "orderNumber" }, { "invoices", "orderno" } };
        const string InitialState = @"{trades:{},refunds:{},shops:{},accounts:{},waybills:{},shipments:[],memos:[],tmc:[],designOrders:{},
            invoices:{},supplierOrders:{},wxTokens:{},wxMessages:[],forms:{bo_fahuo:[],spu:[]},config:{invoiceLimit:100000,desKey:'YOUR_DES'},
            companies:{YTO:{id:101,code:'YTO',name:'圆通速递'},ZTO:{id:102,code:'ZTO',name:'中通快递'},STO:{id:103,code:'STO',name:'申通快递'},
            YUNDA:{id:104,code:'YUNDA',name:'韵达快递'},SF:{id:105,code:'SF',name:'顺丰速运'},EMS:{id:106,code:'EMS',name:'EMS'},
            JD:{id:107,code:'JD',name:'京东快递'},HTKY:{id:108,code:'HTKY',name:'极兔速递'},DBKD:{id:109,code:'DBKD',name:'德邦快递'}}}";

        static readonly Dictionary<string, Func<Req, object>> Routes = new Dictionary<string, Func<Req, object>> {
            { "/taobaoapi", Top },
            { "/api.aspx", OpenTmc },
            { "/api/originalOrder/add", r => Design(r, "add") },
            { "/api/originalOrder/workCore", r => Design(r, "workCore") },
            { "/api/originalOrder/approveDesign", r => Design(r, "approveDesign") },
            { "/api/originalOrder/refundOrder", r => Design(r, "refundOrder") },
            { "/api/originalOrder/refund", r => Design(r, "refund") },
            { "/api/originalOrder/modify", r => Design(r, "modify") },
            { "/shop/buyer/allow/cxfKp/cxfServerKpOrderSync.action", r => Nuonuo(r, "issue") },
            { "/shop/buyer/allow/ecOd/queryElectricKp.action", r => Nuonuo(r, "query") },
            { "/shop/buyer/allow/cxfKp/invalidInvoice.action", r => Nuonuo(r, "void") },
            { "/m-mobile/autobaojia/LTCancelOrder", SupplierCancel },
            { "/cgi-bin/token", WxToken },
            { "/cgi-bin/message/template/send", WxSend },
            { "/gateway/link.do", Link },
            { "/api/form/bo_fahuo/data", r => Form(r, "bo_fahuo", "ShortText1723707899761", null) },
            { "/api/form/spu/data", r => Form(r, "spu", "ShortText1728890649488", "shopId") },
            { "/_calls", r => Calls },
            { "/_state", r => S },
        };

        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8090";
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            Console.WriteLine("outside stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext c = l.GetContext();
                try { Handle(c); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            }
        }

        static void Handle(HttpListenerContext c)
        {
            Req r = new Req { Method = c.Request.HttpMethod, Path = c.Request.Url.AbsolutePath, Q = Parse(c.Request.Url.Query.TrimStart('?')) };
            using (StreamReader sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) r.Body = sr.ReadToEnd();
            string b = r.Body.Trim();
            if (b.StartsWith("{")) { try { r.Json = (JObject)J(b); } catch (JsonException) { } }
            r.F = r.Json == null ? Parse(r.Body) : new Dictionary<string, string>();
            if (!r.Path.StartsWith("/_"))
                Calls.Add(Call = new JObject { ["seq"] = Calls.Count + 1, ["time"] = Now(), ["method"] = r.Method, ["path"] = r.Path,
                    ["query"] = JObject.FromObject(r.Q), ["form"] = JObject.FromObject(r.F), ["body"] = r.Body, ["decoded"] = r.Json });
            Func<Req, object> h;
            object answer;
            try
            {
                answer = Routes.TryGetValue(r.Path, out h) ? h(r) : r.Path.StartsWith("/_seed/") && r.Method == "POST" ? Seed(r.Path.Substring(7), b) : null;
                if (answer == null) { c.Response.StatusCode = 404; answer = new JObject { ["error"] = "no route " + r.Method + " " + r.Path }; }
            }
            catch (Exception ex) { c.Response.StatusCode = 500; answer = new JObject { ["error"] = ex.Message }; Console.Error.WriteLine(ex); }
            byte[] bytes = Encoding.UTF8.GetBytes(answer is JToken ? ((JToken)answer).ToString(Formatting.None) : answer.ToString());
            c.Response.ContentType = (answer is JToken ? "application/json" : "text/plain") + "; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        #region helpers
        static JToken J(string s) { return JsonConvert.DeserializeObject<JToken>(s, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }); }
        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        static string Dec(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
        static string B64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Replace(' ', '+'))); }
        static JObject O(string kind) { return (JObject)S[kind]; }
        static JArray A(string kind) { return (JArray)S[kind]; }
        static string Norm(string s) { return s.Replace("_", "").ToLowerInvariant(); }
        static decimal Dm(string s) { decimal d; return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0; }

        static Dictionary<string, string> Parse(string s)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string p in s.Split('&').Where(x => x != ""))
            {
                int i = p.IndexOf('=');
                d[Dec(i < 0 ? p : p.Substring(0, i))] = i < 0 ? "" : Dec(p.Substring(i + 1));
            }
            return d;
        }

        /// <summary>member of o by name, ignoring case and underscores (cp_code = cpCode = CpCode)</summary>
        static JToken T(JToken o, string name)
        {
            JObject jo = o as JObject;
            return jo == null ? null : jo.Properties().Where(p => Norm(p.Name) == Norm(name)).Select(p => p.Value).FirstOrDefault();
        }
        static string V(JToken o, string name)
        {
            JToken t = T(o, name);
            return t == null || t.Type == JTokenType.Null ? null : t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
        }
        static IEnumerable<JToken> List(JToken t) { return t == null ? new JToken[0] : t is JArray ? (IEnumerable<JToken>)t : new[] { t }; }

        static object Seed(string kind, string body)
        {
            JToken data = J(body);
            string key;
            if (!SeedKeys.TryGetValue(kind, out key)) return null;
            foreach (JObject item in List(data))
            {
                if (kind == "designOrders") { item["state"] = item["state"] ?? "add"; item["history"] = item["history"] ?? new JArray(); }
                O(kind)[V(item, key)] = item;
            }
            return new JObject { ["ok"] = true, [kind] = O(kind).Count };
        }
        #endregion

        #region Taobao TOP proxy and TMC opener
        static JObject TopOk(string name, JObject body) { body["request_id"] = "sr" + (++Seq); return new JObject { [name] = body }; }
        static JObject TopErr(int code, string msg, string subCode = null, string subMsg = null)
        {
            JObject e = new JObject { ["code"] = code, ["msg"] = msg };
            if (subCode != null) { e["sub_code"] = subCode; e["sub_msg"] = subMsg; }
            e["request_id"] = "sr" + (++Seq);
            return new JObject { ["error_response"] = e };
        }

        /// <summary>copy of t with only the fields asked for</summary>
        static JObject Pick(JToken t, string fields)
        {
            // A missing fields parameter here returns every stored field, whereas TOP rejects
            // these calls for lacking the required fields argument.
            HashSet<string> f = fields == null ? null : new HashSet<string>(fields.Split(',').Select(x => x.Trim()));
            return new JObject(((JObject)t).Properties().Where(p => f == null || f.Contains(p.Name)).Select(p => new JProperty(p.Name, p.Value.DeepClone())));
        }

        static bool InRange(string value, string from, string to)
        {
            DateTime v, a, b;
            if (!DateTime.TryParse(value, out v)) return from == null && to == null;
            return (from == null || !DateTime.TryParse(from, out a) || v >= a) && (to == null || !DateTime.TryParse(to, out b) || v <= b);
        }

        static object Top(Req r)
        {
            if (r.Get("action") != "executeTopApi") return TopErr(22, "Invalid method");
            string method = r.Get("methodName"), raw = r.Get("requestObjectJson") ?? "{}";
            JToken p;
            try
            {
                p = J(r.Get("base64") == "1" ? B64(raw) : raw);
                JProperty only = p is JObject && ((JObject)p).Count == 1 ? ((JObject)p).Properties().First() : null;
                if (only != null && only.Value.Type == JTokenType.String && ((string)only.Value).TrimStart().StartsWith("{")) p = J((string)only.Value);
            }
            catch (Exception) { return TopErr(41, "Invalid arguments:requestObjectJson"); }
            Call["decoded"] = p;
            string nick = null;
            // Sessions are checked only once some shop has been seeded; with none, any SessionKey
            // passes and trades are not limited to one seller, whereas TOP rejects every call
            // whose session key is invalid.
            if (method != "taobao.logistics.companies.get" && O("shops").Count > 0)
            {
                nick = O("shops").Properties().Where(s => V(s.Value, "session") == r.Get("SessionKey")).Select(s => s.Name).FirstOrDefault();
                if (nick == null) return TopErr(27, "Invalid session", "invalid-sessionkey", "SessionKey非法");
            }
            Func<string, JObject> trade = tid => O("trades").Properties().Where(t => t.Name == tid && (nick == null || V(t.Value, "seller_nick") == null || V(t.Value, "seller_nick") == nick))
                .Select(t => (JObject)t.Value).FirstOrDefault();
            Func<JObject> noTrade = () => TopErr(15, "Remote service error", "isv.trade-not-exist", "交易不存在");
            string fields = V(p, "fields");
            switch (method)
            {
                case "taobao.trade.fullinfo.get":
                    {
                        JObject t = trade(V(p, "tid"));
                        return t == null ? noTrade() : TopOk("trade_fullinfo_get_response", new JObject { ["trade"] = Pick(t, fields) });
                    }
                case "taobao.trades.sold.get":
                    {
                        var all = O("trades").Properties().Select(x => trade(x.Name)).Where(t => t != null && (V(p, "status") == null || V(t, "status") == V(p, "status"))
                            && InRange(V(t, "created"), V(p, "start_created"), V(p, "end_created"))).ToList();
                        int no = Math.Max(1, (int)Dm(V(p, "page_no") ?? "1")), size = Math.Max(1, (int)Dm(V(p, "page_size") ?? "40"));
                        return TopOk("trades_sold_get_response", new JObject { ["total_results"] = all.Count, ["has_next"] = all.Count > no * size,
                            ["trades"] = new JObject { ["trade"] = new JArray(all.Skip((no - 1) * size).Take(size).Select(t => Pick(t, fields))) } });
                    }
                case "taobao.refunds.receive.get":
                    {
                        var all = O("refunds").Properties().Select(x => x.Value).Where(x => (nick == null || V(x, "seller_nick") == nick)
                            && (V(p, "status") == null || V(x, "status") == V(p, "status")) && InRange(V(x, "modified"), V(p, "start_modified"), V(p, "end_modified"))).ToList();
                        // Every match comes back in one page with has_next false, and page_no and
                        // page_size are ignored, unlike the Taobao API, which pages refund lists.
                        return TopOk("refunds_receive_get_response", new JObject { ["total_results"] = all.Count, ["has_next"] = false,
                            ["refunds"] = new JObject { ["refund"] = new JArray(all.Select(x => Pick(x, fields))) } });
                    }
                case "taobao.logistics.companies.get":
                    return TopOk("logistics_companies_get_response", new JObject { ["logistics_companies"] = new JObject {
                        ["logistics_company"] = new JArray(O("companies").Properties().Select(x => Pick(x.Value, fields))) } });
                case "taobao.wlb.waybill.i.search":
                    {
                        string cp = V(p, "cp_code");
                        var subs = O("accounts").Properties().Where(a => cp == null || a.Name == cp).Select(a =>
                        {
                            var codes = O("waybills").Properties().Select(w => w.Value).Where(w => V(w, "cp_code") == a.Name).ToList();
                            int cancelled = codes.Count(w => V(w, "status") == "cancelled");
                            return new JObject { ["cp_code"] = a.Name, ["cp_type"] = 2, ["branch_account_cols"] = new JObject { ["waybill_branch_account"] = new JArray(new JObject {
                                ["branch_code"] = V(a.Value, "branch_code") ?? "", ["quantity"] = Remaining(a.Name), ["allocated_quantity"] = codes.Count,
                                ["cancel_quantity"] = cancelled, ["print_quantity"] = codes.Count - cancelled }) } };
                        });
                        return TopOk("wlb_waybill_i_search_response", new JObject { ["subscribtions"] = new JObject { ["waybill_apply_subscription_info"] = new JArray(subs) }, ["success"] = true });
                    }
                case "cainiao.cloudprint.stdtemplates.get":
                    return TopOk("cainiao_cloudprint_stdtemplates_get_response", new JObject { ["result"] = new JObject { ["datas"] = new JObject {
                        ["standard_template_result"] = new JArray(O("companies").Properties().Select(x => new JObject { ["cp_code"] = x.Name,
                            ["standard_templates"] = new JObject { ["standard_template_do"] = new JArray(new JObject { ["standard_template_id"] = V(x.Value, "id"),
                                ["standard_template_name"] = V(x.Value, "name") + "标准模板", ["standard_template_url"] = "http://cloudprint.cainiao.com/template/standard/" + V(x.Value, "id"),
                                ["standard_waybill_type"] = 1 }) } })) }, ["success"] = true } });
                case "cainiao.waybill.ii.get":
                    {
                        JArray mods = new JArray();
                        foreach (JToken dto in List(T(p, "trade_order_info_dtos") ?? T(p, "trade_order_info")))
                        {
                            string err, code = Issue(V(p, "cp_code"), dto, "top", out err);
                            if (code == null) return TopErr(15, "Remote service error", "isv.waybill-get-error", err);
                            mods.Add(new JObject { ["object_id"] = V(dto, "object_id"), ["waybill_code"] = code, ["print_data"] = PrintData(code, dto) });
                        }
                        if (mods.Count == 0) return TopErr(40, "Missing required arguments:trade_order_info_dtos");
                        return TopOk("cainiao_waybill_ii_get_response", new JObject { ["modules"] = new JObject { ["waybill_cloud_print_response"] = mods } });
                    }
                case "cainiao.waybill.ii.query.by.waybillcode":
                    {
                        JArray mods = new JArray();
                        foreach (JToken q in List(T(p, "param_list")))
                        {
                            JToken w = O("waybills")[V(q, "waybill_code") ?? ""];
                            if (w == null || !string.IsNullOrEmpty(V(q, "cp_code")) && V(q, "cp_code") != V(w, "cp_code"))
                                return TopErr(15, "Remote service error", "isv.waybill-not-exist", "面单号不存在:" + V(q, "waybill_code"));
                            mods.Add(new JObject { ["object_id"] = V(q, "object_id"), ["waybill_code"] = V(w, "waybill_code"), ["print_data"] = PrintData(V(w, "waybill_code"), w) });
                        }
                        if (mods.Count == 0) return TopErr(40, "Missing required arguments:param_list");
                        return TopOk("cainiao_waybill_ii_query_by_waybillcode_response", new JObject { ["modules"] = new JObject { ["waybill_cloud_print_response"] = mods } });
                    }
                case "cainiao.waybill.ii.cancel":
                    {
                        JObject w = (JObject)O("waybills")[V(p, "waybill_code") ?? ""];
                        string err = w == null ? "面单号不存在" : V(w, "status") == "cancelled" ? "面单已取消" : w["shipped"] != null ? "面单已发货，不能取消" : null;
                        if (err != null) return TopErr(15, "Remote service error", "isv.waybill-cancel-error", err);
                        w["status"] = "cancelled"; w["cancel_time"] = Now();
                        return TopOk("cainiao_waybill_ii_cancel_response", new JObject { ["cancel_result"] = true });
                    }
                case "taobao.logistics.online.send":
                case "taobao.logistics.dummy.send":
                    {
                        bool dummy = method.Contains("dummy");
                        JObject t = trade(V(p, "tid"));
                        if (t == null) return noTrade();
                        string sub = dummy ? "isv.logistics-dummy-service-error" : "isv.logistics-online-service-error", company = V(p, "company_code"), outSid = V(p, "out_sid");
                        if (V(t, "status") != "WAIT_SELLER_SEND_GOODS" && V(t, "status") != "SELLER_CONSIGNED_PART")
                            return TopErr(15, "Remote service error", sub + ":B04", "交易状态为" + V(t, "status") + "，不能发货");
                        if (!dummy && string.IsNullOrEmpty(outSid)) return TopErr(40, "Missing required arguments:out_sid");
                        if (!dummy && O("companies")[company ?? ""] == null) return TopErr(15, "Remote service error", sub + ":P38", "物流公司不存在:" + company);
                        t["status"] = "WAIT_BUYER_CONFIRM_GOODS"; t["consign_time"] = t["modified"] = Now();
                        foreach (JToken o in List(T(T(t, "orders"), "order"))) o["status"] = "WAIT_BUYER_CONFIRM_GOODS";
                        A("shipments").Add(new JObject { ["tid"] = V(p, "tid"), ["type"] = dummy ? "dummy" : "online", ["company_code"] = company, ["out_sid"] = outSid, ["time"] = Now() });
                        if (outSid != null && O("waybills")[outSid] != null) O("waybills")[outSid]["shipped"] = Now();
                        return TopOk(dummy ? "logistics_dummy_send_response" : "logistics_online_send_response", new JObject { ["shipping"] = new JObject { ["is_success"] = true } });
                    }
                case "taobao.trade.memo.update":
                    {
                        JObject t = trade(V(p, "tid"));
                        if (t == null) return noTrade();
                        string memo = V(p, "reset") == "true" ? "" : V(p, "memo") == null ? null : Dec(V(p, "memo"));
                        if (memo != null) t["seller_memo"] = memo;
                        if (V(p, "flag") != null) t["seller_flag"] = (int)Dm(V(p, "flag"));
                        t["modified"] = Now();
                        A("memos").Add(new JObject { ["tid"] = V(p, "tid"), ["memo"] = memo, ["flag"] = V(p, "flag"), ["time"] = Now() });
                        return TopOk("trade_memo_update_response", new JObject { ["trade"] = new JObject { ["tid"] = V(p, "tid"), ["modified"] = Now() } });
                    }
            }
            return TopErr(22, "Invalid method");
        }

        static int Remaining(string cp)
        {
            JToken a = O("accounts")[cp ?? ""];
            return a == null ? 0 : (int)Dm(V(a, "quantity")) - O("waybills").Properties().Count(w => V(w.Value, "cp_code") == cp && V(w.Value, "status") != "cancelled");
        }

        /// <summary>issues a waybill code from the cp's account (shared by TOP and LINK); null and err when refused</summary>
        static string Issue(string cp, JToken dto, string via, out string err)
        {
            JToken addr = T(T(dto, "recipient"), "address");
            err = string.IsNullOrEmpty(cp) ? "cp_code不能为空" : O("accounts")[cp] == null ? "未开通" + cp + "电子面单服务"
                : Remaining(cp) <= 0 ? cp + "电子面单余额不足" : string.IsNullOrEmpty(V(addr, "province")) || string.IsNullOrEmpty(V(addr, "detail")) ? "收件人地址不完整" : null;
            if (err != null) return null;
            // Codes are the carrier code plus a running counter, not in any carrier's real waybill
            // format.
            string code = cp + (7300000000001L + O("waybills").Count);
            O("waybills")[code] = new JObject { ["waybill_code"] = code, ["cp_code"] = cp, ["via"] = via, ["object_id"] = V(dto, "object_id"),
                ["trade_order_list"] = T(T(dto, "order_info"), "trade_order_list"), ["recipient"] = T(dto, "recipient"), ["template_url"] = V(dto, "template_url"), ["status"] = "issued", ["time"] = Now() };
            return code;
        }

        static string PrintData(string code, JToken dto)
        {
            // encryptedData is the plain JSON in base64 and the signature is an MD5 of it, whereas
            // Cainiao's print data is actually encrypted.
            string data = new JObject { ["waybillCode"] = code, ["recipient"] = T(dto, "recipient") }.ToString(Formatting.None);
            using (MD5 md5 = MD5.Create())
                return new JObject { ["encryptedData"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(data)), ["signature"] = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace("-", ""),
                    ["templateURL"] = V(dto, "template_url"), ["ver"] = "waybill_print_secret_version_1" }.ToString(Formatting.None);
        }

        static object OpenTmc(Req r)
        {
            string nick = r.Get("nick"), session = r.Get("SessionKey");
            if (r.Get("action") != "openTmc" || string.IsNullOrEmpty(nick) || string.IsNullOrEmpty(session)) return "False";
            if (O("shops").Count > 0 && V(O("shops")[nick], "session") != session) return "False";
            A("tmc").Add(new JObject { ["nick"] = nick, ["appkey"] = r.Get("appkey"), ["session"] = session, ["group"] = r.Get("groupName"),
                ["topics"] = new JArray((r.Get("topics") ?? "").Split(',')), ["time"] = Now() });
            return "True";
        }
        #endregion

        #region design-work system
        static JObject Dr(int code, string msg) { return new JObject { ["code"] = code, ["msg"] = msg, ["data"] = null }; }

        static object Design(Req r, string act)
        {
            JObject f = r.Data();
            Call["decoded"] = f;
            string no = V(f, act == "add" || act == "refund" ? "tids" : act == "modify" ? "tid" : "orderNumber");
            if (string.IsNullOrEmpty(no)) return Dr(400, "订单号不能为空");
            JObject o = (JObject)O("designOrders")[no];
            if (act == "add")
            {
                if (o != null) return Dr(500, "订单已存在");
                O("designOrders")[no] = o = new JObject { ["orderNumber"] = no, ["state"] = "add", ["data"] = f, ["history"] = new JArray() };
            }
            else if (o == null) return Dr(500, "订单不存在");
            else
            {
                o["state"] = act == "workCore" ? V(f, "actionName") : act == "refundOrder" ? "refundOrder:" + V(f, "actionName")
                    : act == "modify" ? (V(f, "isReturn") == "true" ? "return" : V(f, "isAmendment") == "true" ? "amendment" : "modify") : act;
                string remark = V(f, "orderRemarks") ?? V(f, "remark");
                if (remark != null) o["remarks"] = remark;
            }
            ((JArray)o["history"]).Add(new JObject { ["action"] = act, ["actionName"] = V(f, "actionName"), ["time"] = Now(), ["data"] = f });
            return Dr(200, "成功");
        }
        #endregion

        #region Nuonuo e-invoice
        static string Decrypt(string b64)
        {
            byte[] key = Encoding.UTF8.GetBytes(V(O("config"), "desKey")), data = Convert.FromBase64String(b64.Replace(' ', '+'));
            using (DES des = DES.Create())
            using (ICryptoTransform dec = des.CreateDecryptor(key, key))
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
        }

        static JObject Ns(string status, string message, string fpqqlsh = null)
        {
            JObject o = new JObject { ["status"] = status, ["message"] = message };
            if (fpqqlsh != null) o["fpqqlsh"] = fpqqlsh;
            return o;
        }

        static object Nuonuo(Req r, string act)
        {
            JObject o;
            try { o = (JObject)J(Decrypt(r.Get("order") ?? "")); }
            catch (Exception) { return act == "query" ? new JObject { ["result"] = "failure", ["errorMsg"] = "报文解密失败" } : Ns("9999", "报文解密失败"); }
            Call["decoded"] = o;
            string identity = V(o, "identity");
            JToken ord = T(o, "order");
            // identity is only checked to be non-empty, whereas Nuonuo authenticates it.
            if (string.IsNullOrEmpty(identity)) return act == "query" ? new JObject { ["result"] = "failure", ["errorMsg"] = "身份认证失败" } : Ns("9999", "身份认证失败");
            var mine = O("invoices").Properties().Select(x => (JObject)x.Value).Where(x => V(x, "identity") == identity);
            if (act == "query")
            {
                JArray list = new JArray(List(T(o, "orderno")).Select(q => mine.FirstOrDefault(x => V(x, "orderno") == (string)q)).Where(x => x != null).Select(x => new JObject {
                    ["c_orderno"] = x["orderno"], ["c_fpqqlsh"] = x["fpqqlsh"], ["c_status"] = "2", ["c_msg"] = V(x, "status") == "voided" ? "已作废" : "开票完成（最终状态）",
                    ["c_fpdm"] = x["fpdm"], ["c_fphm"] = x["fphm"], ["c_kprq"] = x["kprq"], ["c_jshj"] = x["amount"], ["c_kptype"] = x["kptype"],
                    ["c_url"] = "http://127.0.0.1/invoice/" + V(x, "fpqqlsh") + ".pdf" }));
                return list.Count == 0 ? new JObject { ["result"] = "failure", ["errorMsg"] = "订单编号不存在" } : new JObject { ["result"] = "success", ["list"] = list };
            }
            if (act == "void")
            {
                JObject inv = mine.FirstOrDefault(x => V(x, "fpqqlsh") == V(ord, "fpqqlsh") || (V(x, "fpdm") == V(ord, "fpdm") && V(x, "fphm") == V(ord, "fphm")));
                if (inv == null) return Ns("9999", "发票不存在");
                if (V(inv, "status") == "voided") return Ns("9999", "发票已作废");
                inv["status"] = "voided"; inv["void_time"] = Now();
                return Ns("0000", "作废成功");
            }
            string no = V(ord, "orderno");
            if (string.IsNullOrEmpty(no)) return Ns("9999", "订单编号不能为空");
            if (O("invoices")[no] != null) return Ns("9999", "订单编号重复:" + no);
            decimal amount = Math.Round(List(T(ord, "detail")).Sum(d => V(d, "taxamt") != null ? Dm(V(d, "taxamt")) : Dm(V(d, "num")) * Dm(V(d, "price"))), 2);
            bool red = V(ord, "kptype") == "2";
            if (red)
            {
                JObject blue = mine.FirstOrDefault(x => V(x, "kptype") == "1" && V(x, "fpdm") == V(ord, "fpdm") && V(x, "fphm") == V(ord, "fphm") && V(x, "status") != "voided");
                if (blue == null) return Ns("9999", "对应蓝票不存在");
                if (-amount > Dm(V(blue, "amount"))) return Ns("9999", "红票金额超过对应蓝票金额");
            }
            decimal limit = Dm(V(O("config"), "invoiceLimit"));
            if (Math.Abs(amount) > limit) return Ns("9999", "开票金额" + amount + "超过单张发票限额" + limit);
            int n = O("invoices").Count + 1;
            string lsh = DateTime.Now.ToString("yyMMddHHmmss") + n.ToString("D6");
            O("invoices")[no] = new JObject { ["orderno"] = no, ["identity"] = identity, ["fpqqlsh"] = lsh, ["kptype"] = V(ord, "kptype"), ["invoiceLine"] = V(ord, "invoiceLine"),
                ["buyername"] = V(ord, "buyername"), ["amount"] = amount, ["fpdm"] = "044001900111", ["fphm"] = (10000000 + n).ToString(), ["status"] = "issued", ["kprq"] = Now(), ["order"] = ord };
            return Ns("0000", "同步成功", lsh);
        }
        #endregion

        #region supplier cancel, WeChat, Cainiao LINK, form/data platform
        static object SupplierCancel(Req r)
        {
            JObject b = r.Data();
            Call["decoded"] = b;
            if (string.IsNullOrEmpty(V(b, "Userid")) || string.IsNullOrEmpty(V(b, "Pwd"))) return new JObject { ["code"] = 1, ["msg"] = "账号或密码错误" };
            JObject o = (JObject)O("supplierOrders")[V(b, "LTOrderId") ?? ""];
            string err = o == null ? "订单不存在" : V(o, "status") == "cancelled" ? "订单已取消" : V(o, "status") == "shipped" ? "订单已发货，无法取消" : null;
            if (err != null) return new JObject { ["code"] = 1, ["msg"] = err };
            o["status"] = "cancelled"; o["cancel_time"] = Now();
            return new JObject { ["code"] = 0, ["msg"] = "取消成功" };
        }

        static object WxToken(Req r)
        {
            if (string.IsNullOrEmpty(r.Get("appid"))) return new JObject { ["errcode"] = 41002, ["errmsg"] = "appid missing" };
            if (string.IsNullOrEmpty(r.Get("secret"))) return new JObject { ["errcode"] = 41004, ["errmsg"] = "appsecret missing" };
            // Any non-empty appid and secret get a token here, and tokens never expire, whereas
            // WeChat checks both and rejects a token past its expires_in with errcode 42001.
            string token = "ACCESS_TOKEN_" + Guid.NewGuid().ToString("N");
            O("wxTokens")[token] = new JObject { ["appid"] = r.Get("appid"), ["time"] = Now() };
            return new JObject { ["access_token"] = token, ["expires_in"] = 7200 };
        }

        static object WxSend(Req r)
        {
            JToken tk = O("wxTokens")[r.Get("access_token") ?? ""];
            if (tk == null) return new JObject { ["errcode"] = 40001, ["errmsg"] = "invalid credential, access_token is invalid or not latest" };
            JObject m = r.Json ?? new JObject();
            if (string.IsNullOrEmpty(V(m, "touser"))) return new JObject { ["errcode"] = 40003, ["errmsg"] = "invalid openid" };
            if (string.IsNullOrEmpty(V(m, "template_id"))) return new JObject { ["errcode"] = 40037, ["errmsg"] = "invalid template_id" };
            int id = A("wxMessages").Count + 1;
            A("wxMessages").Add(new JObject { ["msgid"] = id, ["appid"] = tk["appid"], ["message"] = m, ["time"] = Now() });
            return new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["msgid"] = id };
        }

        static JObject LinkErr(string code, string msg) { return new JObject { ["success"] = "false", ["errorCode"] = code, ["errorMsg"] = msg }; }

        static object Link(Req r)
        {
            if (r.Get("msg_type") != "TMS_WAYBILL_GET") return LinkErr("S01", "不支持的消息类型:" + r.Get("msg_type"));
            // data_digest is only required to be present, whereas LINK verifies it as a signature
            // of the content.
            if (string.IsNullOrEmpty(r.Get("logistic_provider_id")) || string.IsNullOrEmpty(r.Get("data_digest"))) return LinkErr("S02", "缺少身份或签名");
            JToken p;
            try { p = J(r.Get("logistics_interface") ?? ""); } catch (JsonException) { return LinkErr("S03", "logistics_interface格式错误"); }
            Call["decoded"] = p;
            JArray list = new JArray();
            foreach (JToken dto in List(T(p, "tradeOrderInfoDtos")))
            {
                string err, code = Issue(V(p, "cpCode"), dto, "link", out err);
                if (code == null) return LinkErr("S17", err);
                list.Add(new JObject { ["objectId"] = V(dto, "objectId"), ["waybillCode"] = code, ["printData"] = PrintData(code, dto) });
            }
            return list.Count == 0 ? LinkErr("S04", "tradeOrderInfoDtos不能为空") : new JObject { ["success"] = "true", ["waybillCloudPrintResponseList"] = list };
        }

        static object Form(Req r, string form, string required, string scope)
        {
            JObject d = r.Json ?? new JObject();
            if (string.IsNullOrEmpty(V(d, required))) return new JObject { ["errcode"] = 40001, ["errmsg"] = "缺少必填字段:" + required };
            JArray rows = (JArray)S["forms"][form];
            if (scope != null && rows.Any(x => V(x["data"], required) == V(d, required) && V(x["data"], scope) == V(d, scope)))
                return new JObject { ["errcode"] = 40002, ["errmsg"] = "数据已存在:" + V(d, required) };
            string id = form + "-" + (rows.Count + 1);
            rows.Add(new JObject { ["id"] = id, ["data"] = d, ["time"] = Now() });
            return new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["data"] = new JObject { ["id"] = id } };
        }
        #endregion
    }
}
