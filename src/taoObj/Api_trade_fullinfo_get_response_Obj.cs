/*
 * Order-detail reply nested as response.data.content, a list of orders; the empty subclasses only
 * rename TradeContent and the TMC line type, so both sources share one field set.
 */
using System.Collections.Generic;

namespace SiteCore.taoObj
{
    /// <summary>
    /// 订单详情接口返回(apiHelper.API_TradeFullinfoGet)
    /// </summary>
    public class Api_trade_fullinfo_get_response_Obj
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

        public class ContentItem : TradeContent<LinesItem>
        {
        }

        public class LinesItem : Api_tmc_trade_info_Obj.LinesItem
        {
        }
    }
}
