/*
 * Relays ERP order events to an external design service over HTTP. An incoming request names a
 * public method in its "t" parameter, and ProcessRequest calls that method through reflection. The
 * static API methods send one order at a time to paths under a shared base URL. Most of them build
 * a form-encoded body (getParams supplies the full order description) and post it with WebClient.
 * The refund and modify calls send a JSON body through a shared HttpHelper and return the raw
 * reply text. Most calls only log remote failures, while the create and update calls turn them
 * into a result code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using BizCom;
using Newtonsoft.Json;
using SiteCore.taoObj.work_core_vo;
using SQLData;

namespace SiteCore.Handler
{
    public class designHelper : BaseHandler, IHttpHandler
    {
        /// <summary>
        /// Read once, when the type is first used, from the configured design API address; every
        /// endpoint adds its own path segment (add, workCore, approveDesign, refundOrder, refund,
        /// modify) to this prefix.
        /// </summary>
        private static string pUrl = webConfig.DesignApiUrl + "/api/originalOrder/";
        


        /// <summary>
        /// One static instance is shared by every request that uses the JSON path (refund and
        /// modify), rather than one per call.
        /// </summary>
        private static HttpHelper tb_http = new HttpHelper();

        /// <summary>
        /// Dispatches on the "t" query value. If "t" is absent, nothing is written and the request
        /// ends. The name is looked up among the type's public methods, including inherited ones,
        /// and is case-sensitive.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            if (UrlParmsCheck("t"))
            {
                String cmd = GetString("t");
                System.Reflection.MethodInfo mi;
                Type type = this.GetType();
                mi = type.GetMethod(cmd);
                // Assigned before the null check, so the context is set on both the error path and
                // the invoke path.
                con = context;
                if (mi == null)
                {
                    conError("找不到对应方法,服务器返回错误");
                    return;
                }
                else
                {
                    // Reset before every invoke, so each call starts from a not-successful state.
                    successFlag = false;

                    // The JSON content type and open CORS header are set only after a matching
                    // method is found; the not-found path is handled by conError with these
                    // headers unset.
                    context.Response.ContentType = "application/json";
                    context.Response.Headers.Set("Access-Control-Allow-Origin", "*");

                    try
                    {
                        // No arguments are passed, so only a parameterless public method can run
                        // here; any exception it throws, including a parameter-count mismatch,
                        // falls into the catch and becomes one generic error reply.
                        mi.Invoke(this, null);
                    }
                    catch (Exception ex)
                    {
                        conError("处理接口错误，服务器返回错误");
                        return;
                    }
                    finally
                    {
                    }

                    return;
                }
            }
        }

		/// 获取打印数据
		/// <returns></returns>
		public static taoObj.designApiResponseVo API_GetPrintData_CreateOrder(CeErpTradeCell ceErpTradeCell, string post = "")
		{
            // Checked before any database or network work. For example, IsSample = 2 returns (-1,
            // message) at once and nothing is posted.
            if (ceErpTradeCell.IsSample == 2)
            {
                return new taoObj.designApiResponseVo(-1, "补差价订单不需要过设计系统");
			}

			string url = pUrl + "add";

            CeErpOrderFormData ceErpOrderFormData = null;
            // The contact-form check is skipped when post is "SysAdmin" or "Summarize", and also
            // when ctid contains "S_". Otherwise a missing CeErpOrderFormData row stops the call
            // with -1.
            if(post != "SysAdmin" && post != "Summarize")
			{
				if (!ceErpTradeCell.ctid.Contains("S_"))
				{
                    ceErpOrderFormData = CeErpOrderFormData.GetByTid(ceErpTradeCell.ctid.ToString());
                    if (ceErpOrderFormData == null)
                    {
                        return new taoObj.designApiResponseVo(-1, "请填写订单的手机号或者微信号才可指派到设计系统");
                    }
                }
			}

            // Any code other than 200 from the shared design-info check is passed back unchanged,
            // so the caller sees that check's own message.
            var checkResult = commonHelper.checkOrderDesignInfo(ceErpTradeCell, post);
            if (checkResult.code != 200)
            {
                return checkResult;
            }

            WebClient mywebclient = new WebClient();
			mywebclient.Encoding = Encoding.GetEncoding("utf-8");
			// getParams dereferences the trade and shop records without a null check, and it runs
			// outside the try below. A missing record therefore throws to the caller instead of
			// returning -1.
			NameValueCollection postData = getParams(ceErpTradeCell);

            //尝试获取客户名称和手机
            if (ceErpTradeCell.CustomerUserId > 0)
            {
                var _sql = "select top 1 Name,Mobile from view_ErpUser where ID = '" + ceErpTradeCell.CustomerUserId.ToString() + "'";
                DataTable dt = DbHelper.DbConn.ExecuteDataset(_sql).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    postData.Add("customerName", dt.Rows[0]["Name"].ToString());
                    postData.Add("customerTel", dt.Rows[0]["Mobile"].ToString());
                }
            }
            

            string message = "";
            try
            {
				byte[] responseData = mywebclient.UploadValues(url, "POST", postData);
				string responseText = Encoding.GetEncoding("utf-8").GetString(responseData);

                taoObj.designApiResponseVo result = JsonConvert.DeserializeObject<taoObj.designApiResponseVo>(responseText);
                // The failure text is set first and replaced only on code 200. A reply that does
                // not deserialize, or that deserializes to null, throws on result.msg and ends up
                // in the catch with -1.
                message = "设计共创：失败-" + result.msg;
                if (result.code == 200)
				{
                    message = "设计共创：成功";
                    // The follow-up record with type 2 is written only after the remote side
                    // accepts the order.
                    CeErpSukuraData.createInfo(ceErpTradeCell.ctid, 2);
                }
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, "API_GetPrintData_CreateOrder:" + ex.Message);
                return new taoObj.designApiResponseVo(-1, "设计共创：失败-" + ex.Message);
            }


			// Returns 200 whether or not the remote side accepted the order. Callers must read the
			// message ("成功" or "失败-…") to tell them apart; -1 comes only from the early checks or
			// an exception.
			return new taoObj.designApiResponseVo(200, message);
		}

        /// <summary>
        /// Sends the full order description from getParams to the workCore endpoint as an
        /// orderRemarks action. The reply handling, the type-2 record on success and the return
        /// codes work as in API_GetPrintData_CreateOrder.
        /// </summary>
        public static taoObj.designApiResponseVo API_update_order(CeErpTradeCell ceErpTradeCell)
        {
            string url = pUrl + "workCore";
            WebClient mywebclient = new WebClient();
            mywebclient.Encoding = Encoding.GetEncoding("utf-8");
            NameValueCollection postData = getParams(ceErpTradeCell);
            // actionName and orderNumber are not keys that getParams adds, so they do not merge
            // with existing entries; the seller memo already travels under the orderRemarks key.
            postData.Add("actionName", "orderRemarks");
            postData.Add("orderNumber", ceErpTradeCell.ctid);
            string message = "";
            try
            {
                byte[] responseData = mywebclient.UploadValues(url, "POST", postData);
                string responseText = Encoding.GetEncoding("utf-8").GetString(responseData);

                taoObj.designApiResponseVo result = JsonConvert.DeserializeObject<taoObj.designApiResponseVo>(responseText);
                message = "设计共创：失败-" + result.msg;
                if (result.code == 200)
                {
                    message = "设计共创：成功";
                    CeErpSukuraData.createInfo(ceErpTradeCell.ctid, 2);
                }
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, "API_GetPrintData_CreateOrder:" + ex.Message);
                return new taoObj.designApiResponseVo(-1, "设计共创：失败-" + ex.Message);
            }


            return new taoObj.designApiResponseVo(200, message);
        }
        /// <summary>
        /// 组织接口所需参数
        /// </summary>
        /// <param name="ceErpTradeCell"></param>
        /// <returns></returns>
        static NameValueCollection getParams(CeErpTradeCell ceErpTradeCell)
		{
            // Maps order flags to text booleans, which bool.ToString writes as "True"/"False".
            // Only IsOldCustomer == 1 counts as an old customer (2 gives "False"), any IsReturn
            // above 0 counts as a return (3 gives "True"), and only MemoOpt == 1 marks a change.
            bool isOld = false; bool isReturn = false; bool isChange = false;
            if (ceErpTradeCell.IsOldCustomer == 1)
            {
                isOld = true;
            }
            if (ceErpTradeCell.IsReturn > 0)
            {
                isReturn = true;
            }

            if (ceErpTradeCell.MemoOpt == 1)
            {
                isChange = true;
            }
            //客户信息
            var ceErpTrade = CeErpTrade.Get(ceErpTradeCell.tid);

            var shop = ComBase<CeErpShop>.Get(ceErpTradeCell.ShopId);

            // Optional: when no extension row exists, the category, size, material, scene and
            // pricing keys are simply left out of the form.
            var extend = CeErpTradeCellExtend.getByTid(ceErpTradeCell.ctid);

            NameValueCollection data = new NameValueCollection();
            data.Add("outId", ceErpTradeCell.ID.ToString());
            data.Add("productId", ceErpTradeCell.ProductId.ToString());
            data.Add("payment", ceErpTradeCell.payment.ToString());
            data.Add("isUrgent", ceErpTradeCell.IsUrgency.ToString());
            data.Add("customerMemo", ceErpTradeCell.CustomerMemo);
            data.Add("shopName", shop.ShopName);
            // Only an empty nick is swapped for the fixed literal. A null nick is not equal to "",
            // so null is passed through as is.
            data.Add("buyerNick", ceErpTrade.buyer_nick != "" ? ceErpTrade.buyer_nick : "mirotec");
            data.Add("receiverName", ceErpTrade.receiver_name);
            data.Add("receiverMobile", ceErpTrade.receiver_mobile);
            data.Add("receiverState", ceErpTrade.receiver_state);
            data.Add("receiverCity", ceErpTrade.receiver_city);
            data.Add("receiverDistrict", ceErpTrade.receiver_district);
            data.Add("receiverAddress", ceErpTrade.receiver_address);
            data.Add("tids", ceErpTradeCell.ctid);
            data.Add("isOldUser", isOld.ToString());
            data.Add("sellerMemo", ceErpTradeCell.seller_memo);
            // The same seller memo is sent twice, under sellerMemo and under orderRemarks.
            data.Add("orderRemarks", ceErpTradeCell.seller_memo);
            data.Add("isChange", isChange.ToString());
            data.Add("isBack", isReturn.ToString());
            data.Add("tid", ceErpTradeCell.tid);
            data.Add("isDianziOrder", ceErpTradeCell.isDianziOrder.ToString());
            data.Add("orderUnique", ceErpTradeCell.OrderSn);
            data.Add("ptid",ceErpTradeCell.ptid);
            data.Add("SplitTag", ceErpTradeCell.SplitTag);
            data.Add("remarkSign", ceErpTradeCell.MemoOpt.ToString());
            data.Add("otherMemo", ceErpTradeCell.OtherMemo);
            data.Add("parentSplitNo", ceErpTradeCell.ParentSplitNo);

            if (extend != null)
            {
                data.Add("productFirName", extend.cate1);
                data.Add("productFirId", extend.cate1Id);
                data.Add("productSecName", extend.cate2);
                data.Add("productSecId", extend.cate2Id);
                data.Add("productThirdId", extend.cate3Id);
                data.Add("sceneName", extend.scene);
                data.Add("sceneId", extend.sceneId);
                data.Add("productSizeW", extend.length.ToString());
                data.Add("productSizeH", extend.height.ToString());
                data.Add("productSizeL", extend.width.ToString());
                data.Add("productCraftName", extend.craft);
                data.Add("offerAmount", extend.offerAmount.ToString());
                data.Add("styleCount", extend.numbers.ToString());
                data.Add("materialName", extend.material);
                data.Add("materialId", extend.materialId);
                data.Add("stylePricing", extend.numberType);
                data.Add("productSceneName", extend.typeScene);
                data.Add("productSceneId", extend.typeSceneId);
                data.Add("opScene", extend.opScene);
                data.Add("opSceneId", extend.opSceneId);
                data.Add("quantity", extend.quantity.ToString());
                data.Add("productUnit", extend.numberUnit);
                data.Add("spuId", extend.spu_id);
                data.Add("recSize", extend.recSize);
                data.Add("productSizeUnit", extend.sizeUnit);
                data.Add("orderFrom", extend.orderFrom.ToString());
                data.Add("orderType", extend.orderType.ToString());
                data.Add("discountAmount", extend.discountAmount.ToString());
                data.Add("differentAmount", extend.differentAmount.ToString());
                data.Add("differentSplitNo", extend.differentSplitNo);
            }
            return data;
		}

        /// <summary>
        /// Fire-and-forget action update. Only orderNumber and actionName are always sent; each
        /// optional field is added only when it differs from its default. The reply is read but not
        /// examined, and a failure is only logged, so callers get no signal of success or failure.
        /// </summary>
        public static void API_WorkCore(string orderNumber, string actionName, string orderRemarks = "", int remarkSign = 0, string reasonRemarks = "", string isSf = "", int demandExamine = 0)
		{
			string url = pUrl + "workCore";
			WebClient mywebclient = new WebClient();
			mywebclient.Encoding = Encoding.GetEncoding("utf-8");

			NameValueCollection data = new NameValueCollection();
			data.Add("orderNumber", orderNumber);
			data.Add("actionName", actionName);

			// Only positive values are sent; 0 or a negative remarkSign leaves the key out.
			if (remarkSign > 0)
			{
                data.Add("remarkSign", remarkSign.ToString());
			}

			if (orderRemarks != "")
			{
				data.Add("orderRemarks", orderRemarks);
			}

			if (reasonRemarks != "")
			{
				data.Add("reasonRemarks", reasonRemarks);
			}
			// The isSf argument is sent under the key packageSign.
			if (isSf != "")
			{
                data.Add("packageSign", isSf);
            }
			if (demandExamine != 0)
			{
				data.Add("demandExamine",demandExamine.ToString());
			}

			string responseText = "";
			try
			{
				byte[] responseData = mywebclient.UploadValues(url, "POST", data);
				responseText = Encoding.GetEncoding("utf-8").GetString(responseData);
			}
			catch (Exception ex)
			{
				XLog.SaveLog(0, "API_WorkCore:" + ex.Message);
			}
		}

        /// <summary>
        /// 新增订单跟踪同步接口
        /// </summary>
        /// <param name="vo"></param>
        public static void API_WorkCore(ApiVo vo)
        {
            string url = pUrl + "workCore";
            WebClient mywebclient = new WebClient();
            mywebclient.Encoding = Encoding.GetEncoding("utf-8");

            NameValueCollection data = new NameValueCollection();
            data.Add("orderNumber", vo.orderNumber);
            data.Add("actionName", vo.actionName);
            data.Add("isDesign", vo.isDesign.ToString());
            data.Add("isOriginal", vo.isOriginal.ToString());
            if (vo.remarkSign > 0)
            {
                data.Add("remarkSign", vo.remarkSign.ToString());
            }

            if (vo.orderRemarks != "")
            {
                data.Add("orderRemarks", vo.orderRemarks);
            }

            if (vo.reasonRemarks != "")
            {
                data.Add("reasonRemarks", vo.reasonRemarks);
            }
            if (vo.isSf != "")
            {
                data.Add("packageSign", vo.isSf);
            }
            if (vo.demandExamine != 0)
            {
                data.Add("demandExamine", vo.demandExamine.ToString());
            }
            if (vo.payment != 0)
            {
                data.Add("payment", vo.payment.ToString());
            }
            if (vo.designFree != 0)
            {
                data.Add("designFree", vo.designFree.ToString());
            }
            if (vo.responsibleId != 0)
            {
                data.Add("responsibleId", vo.responsibleId.ToString());
            }
            // This field alone uses IsNullOrEmpty, so a null afterFiles is left out rather than
            // added.
            if (!string.IsNullOrEmpty(vo.afterFiles))
            {
                data.Add("afterFiles", vo.afterFiles);
            }

            string responseText = "";
            try
            {
                byte[] responseData = mywebclient.UploadValues(url, "POST", data);
                responseText = Encoding.GetEncoding("utf-8").GetString(responseData);
                // The reply body is logged only for the orderRemarks action; other actions log
                // only on exceptions.
                if("orderRemarks".Equals(vo.actionName))
                XLog.SaveLog(0, "API_WorkCore:" + responseText + vo.actionName);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, "API_WorkCore:" + ex.Message);
            }
        }

        /// <summary>
        /// Posts just the order number to approveDesign. A failure is logged, and nothing is
        /// returned to the caller.
        /// </summary>
        public static void api_approveDesign(string orderNumber)
        {
            string url = pUrl + "approveDesign";
            WebClient mywebclient = new WebClient();
            mywebclient.Encoding = Encoding.GetEncoding("utf-8");

            NameValueCollection data = new NameValueCollection();
            data.Add("orderNumber", orderNumber);

            string responseText = "";
            try
            {
                byte[] responseData = mywebclient.UploadValues(url, "POST", data);
                responseText = Encoding.GetEncoding("utf-8").GetString(responseData);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, "api_approveDesign:" + ex.Message);
            }
        }

        public static void API_refundOrder(string orderNumber, string actionName, string remark = "")
        {
            string url = pUrl + "refundOrder";
            WebClient mywebclient = new WebClient();
            mywebclient.Encoding = Encoding.GetEncoding("utf-8");

            NameValueCollection data = new NameValueCollection();
            data.Add("orderNumber", orderNumber);
            data.Add("actionName", actionName);
            // Unlike API_WorkCore, orderRemarks is always sent here, as an empty string when no
            // remark is given.
            data.Add("orderRemarks", remark);
         
            string responseText = "";
            try
            {
                byte[] responseData = mywebclient.UploadValues(url, "POST", data);
                responseText = Encoding.GetEncoding("utf-8").GetString(responseData);
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, "API_refundOrder:" + ex.Message);
            }
        }
        /// 获取打印数据
        /// <returns></returns>
        public static string API_GetPrintData_Refund(CeErpTradeCell ceErpTradeCell)
        {
            string url = pUrl + "refund";
            List<string> pars = new List<string>();

            bool isOld = false; bool isReturn = false; bool isChange = false;
            if (ceErpTradeCell.IsOldCustomer == 1)
            {
                isOld = true;
            }
            if (ceErpTradeCell.IsReturn > 0)
            {
                isReturn = true;
            }

            if (ceErpTradeCell.MemoOpt == 1)
            {
                isChange = true;
            }
            //客户信息
            var ceErpTrade = CeErpTrade.Get(ceErpTradeCell.tid);

            var shop = ComBase<CeErpShop>.Get(ceErpTradeCell.ShopId);

            // A subset of the getParams fields, with no extension data. JSON serialization writes
            // the booleans as true/false and the numbers unquoted, unlike the "True"/"1" text sent
            // in the form posts.
            var data = new
            {
                outId = ceErpTradeCell.ID,
                productId = ceErpTradeCell.ProductId,
                payment = ceErpTradeCell.payment,
                isUrgent = ceErpTradeCell.IsUrgency,
                customerMemo = ceErpTradeCell.CustomerMemo,
                shopName = shop.ShopName,
                buyerNick = ceErpTrade.buyer_nick != "" ? ceErpTrade.buyer_nick : "mirotec",
                receiverName = ceErpTrade.receiver_name,
                receiverMobile = ceErpTrade.receiver_mobile,
                receiverState = ceErpTrade.receiver_state,
                receiverCity = ceErpTrade.receiver_city,
                receiverDistrict = ceErpTrade.receiver_district,
                receiverAddress = ceErpTrade.receiver_address,
                tids = ceErpTradeCell.ctid,
                isOldUser = isOld,
                sellerMemo = ceErpTradeCell.seller_memo,
                isChange = isChange,
                isBack = isReturn,
                tid = ceErpTradeCell.tid
            };

            var payJsons = JsonConvert.SerializeObject(data);
            // ServicePointManager.SecurityProtocol is process-wide, so this assignment applies to
            // every later outbound connection in the application, not only this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls 
                | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            var httpItem = new HttpItem()
            {
                URL = url,
                Method = "POST",
                Postdata = payJsons,
            };
            httpItem.PostEncoding = Encoding.UTF8;
            HttpResult httpResult = tb_http.GetHtml(httpItem);
            return httpResult.Html;
        }


        /// <param name="tid">当前子订单ID</param>
        /// <param name="seller_memo">当前订单留言</param>
        /// <param name="isGai">要求改款</param>
        /// <param name="isReturn">要求返款</param>
        /// <param name="returnReason">返款原因</param>
        /// <returns></returns>
        public static string API_GetPrintData_ModifyOrder(string tid, string seller_memo, bool isGai, bool isReturn, string returnReason = "")
        {
            // Here tid is the child order id (ctid) that the cell lookup uses. The body carries
            // only the five arguments: tid, remark, isAmendment, isReturn and returnReason. For
            // example, isGai = true is sent as "isAmendment":true.
            string url = pUrl + "modify";
            List<string> pars = new List<string>();

            var ceErpTradeCell = CeErpTradeCell.GetByCtid(tid);
            CeErpShop shop = null;
            if (ceErpTradeCell != null)
            {
                shop = ComBase<CeErpShop>.Get(ceErpTradeCell.ShopId);
            }
            var data = new
            {
                tid,
                remark = seller_memo,
                isAmendment = isGai,
                isReturn,
                returnReason
            };

            var jsons = JsonConvert.SerializeObject(data);
            // Same process-wide protocol setting as in the refund call, repeated so that this call
            // does not rely on that one having run first.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            var httpItem = new HttpItem()
            {
                URL = url,
                Method = "POST",
                Postdata = jsons,
            };
            httpItem.PostEncoding = Encoding.UTF8;
            // Goes through the shared tb_http instance and returns the raw reply body, unparsed,
            // to the caller.
            HttpResult httpResult = tb_http.GetHtml(httpItem);
            return httpResult.Html;
        }
    }
}
