/*
 * Requests one electronic waybill from the Cainiao LINK gateway. It reads the recipient and trade
 * id of one order from view_erptradecell, builds the TMS_WAYBILL_GET logistics_interface JSON,
 * signs it with an MD5 digest, posts it as a form and returns the raw body. The sender and the
 * single package item are fixed in the code. If the order has no row, "" is returned and the
 * gateway is never called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using SQLData;

namespace SiteCore
{
    /// <summary>
    /// 菜鸟物流云（LINK）接口
    /// </summary>
    public class cainiaoLink
    {
        /// <summary>
        /// provider_id is sent as logistic_provider_id. secret_key never leaves the process: it
        /// only feeds the digest.
        /// </summary>
        private static string provider_id = "YOUR_RESOURCE_CODE";
        private static string secret_key = "YOUR_LINK_SECRET";
        private static HttpHelper cn_http = new HttpHelper();

        /// <summary>
        /// 电子面单取号（TMS_WAYBILL_GET），返回接口原文
        /// </summary>
        public static string TMS_WAYBILL_GET(string cpcode, string cpname, string tempurl, string ctid)
        {
            // A null ctid is searched as ""; single quotes are doubled. Only the first row is
            // used.
            string sql = "select * from view_erptradecell where ctid='" + (ctid ?? "").Replace("'", "''") + "'";
            DataTable dt = DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            if (dt == null || dt.Rows.Count == 0)
                return "";
            DataRow dr = dt.Rows[0];
            var content = new
            {
                cpCode = cpcode,
                sender = new { name = "李先生", mobile = "13800000000", address = new { province = "示例省", city = "示例市", detail = "示例区示例路1号" } },
                tradeOrderInfoDtos = new[] { new {
                    // Each request carries exactly one trade order, with a fixed objectId and one
                    // package whose id is the ctid.
                    objectId = "1",
                    templateUrl = tempurl,
                    userId = 2201404768885,
                    orderInfo = new { orderChannelsType = "TB", tradeOrderList = new[] { dr["tid"].ToString() } },
                    packageInfo = new { id = ctid, items = new[] { new { count = 1, name = "印刷品" } } },
                    recipient = new { name = dr["receiver_name"].ToString(), mobile = dr["receiver_mobile"].ToString(),
                        address = new { province = dr["receiver_state"].ToString(), city = dr["receiver_city"].ToString(), detail = dr["receiver_address"].ToString() } }
                } }
            };
            // The digest is Base64(MD5(UTF-8 of json + secret_key)). The same json string must be
            // sent as logistics_interface, so it is serialized once and reused for both.
            string json = JsonConvert.SerializeObject(content);
            string digest;
            using (MD5 md5 = MD5.Create())
                digest = Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(json + secret_key)));

            // Every value except the literal msg_type is URL-encoded, including the Base64 digest,
            // whose '+' and '/' would otherwise break the form.
            List<string> lst = new List<string>();
            lst.Add("msg_type=TMS_WAYBILL_GET");
            lst.Add("logistic_provider_id=" + HttpUtility.UrlEncode(provider_id));
            lst.Add("to_code=" + HttpUtility.UrlEncode(cpcode));
            lst.Add("data_digest=" + HttpUtility.UrlEncode(digest));
            lst.Add("logistics_interface=" + HttpUtility.UrlEncode(json));

            HttpItem item = new HttpItem()
            {
                URL = webConfig.CainiaoLinkUrl + "/gateway/link.do",
                Method = "POST",
                ContentType = "application/x-www-form-urlencoded",
                Postdata = string.Join("&", lst.ToArray())
            };
            // The gateway reply is returned unparsed; success or error is left to the caller.
            return cn_http.GetHtml(item).Html;
        }
    }
}
