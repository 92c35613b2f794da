/*
 * Waybill-number reply nested as response.data.content; each item holds only waybillCode, and any
 * level the reply omits stays null.
 */
using System.Collections.Generic;

namespace SiteCore.taoObj
{
    /// <summary>
    /// 电子面单取号返回(apiHelper.API_GetWaybill)
    /// </summary>
    public class Api_waybill_code_response_Obj
    {
        public Response response { get; set; }

        public class Response
        {
            public Data data { get; set; }
        }

        public class Data
        {
            public List<ContentItem> content { get; set; }
        }

        public class ContentItem
        {
            public string waybillCode { get; set; }
        }
    }
}
