/*
 * Parameter objects for Taobao TOP and Cainiao waybill calls, one class per API call, each filled
 * by its constructor. The property names follow the APIs' snake_case parameter names. The
 * cainiao.waybill.ii.get request is a tree: it holds a sender and a list of trade_order_info
 * entries. Each entry holds order info, package info and a recipient that shares the sender's
 * address type. Each constructor that takes a single child wraps it in a one-element list, so a
 * request built this way names one order, one tid and one package item.
 */
using System;
using System.Collections.Generic;

namespace SiteCore
{
    /// <summary>
    /// taobao.trade.fullinfo.get 参数
    /// </summary>
    public class requestObj_trade_fullinfo_get
    {
        /// <summary>
        /// fields lists the trade fields wanted; both values are stored as given.
        /// </summary>
        public requestObj_trade_fullinfo_get(string fields, string tid)
        {
            this.fields = fields;
            this.tid = tid;
        }

        public string fields { get; set; }
        public string tid { get; set; }
    }

    /// <summary>
    /// taobao.trades.sold.get 参数
    /// </summary>
    public class requestObj_trades_sold
    {
        /// <summary>
        /// Only fields is set, so this object carries no status, time or page filter.
        /// </summary>
        public requestObj_trades_sold(string fields)
        {
            this.fields = fields;
        }

        public string fields { get; set; }
    }

    /// <summary>
    /// taobao.refunds.receive.get 参数
    /// </summary>
    public class requestObj_refunds_receive_get
    {
        public requestObj_refunds_receive_get(string fields, DateTime start_modified, DateTime end_modified)
        {
            this.fields = fields;
            // Both bounds become text at construction, as year-month-day with 24-hour time and no
            // zone, so the DateTime's Kind is dropped and later edits must be made to the strings.
            this.start_modified = start_modified.ToString("yyyy-MM-dd HH:mm:ss");
            this.end_modified = end_modified.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public string fields { get; set; }
        public string start_modified { get; set; }
        public string end_modified { get; set; }
    }

    /// <summary>
    /// taobao.logistics.companies.get 参数
    /// </summary>
    public class requestObj_logistics_companies_get
    {
        /// <summary>
        /// Only the fields list is passed; this call takes no filter here.
        /// </summary>
        public requestObj_logistics_companies_get(string fields)
        {
            this.fields = fields;
        }

        public string fields { get; set; }
    }

    /// <summary>
    /// taobao.wlb.waybill.i.search 参数(WaybillApplyRequest, 不指定快递公司)
    /// </summary>
    public class requestObj_taobao_wlb_waybill_i_search
    {
    }

    /// <summary>
    /// taobao.logistics.online.send 参数
    /// </summary>
    public class requestObj_logistics_online_send
    {
        /// <summary>
        /// tid picks the order; company_code and out_sid name the carrier and its tracking number.
        /// </summary>
        public requestObj_logistics_online_send(string tid, string company_code, string out_sid)
        {
            this.tid = tid;
            this.company_code = company_code;
            this.out_sid = out_sid;
        }

        public string tid { get; set; }
        public string company_code { get; set; }
        public string out_sid { get; set; }
    }

    /// <summary>
    /// taobao.trade.memo.update 参数
    /// </summary>
    public class requestObj_trade_memo_update
    {
        /// <summary>
        /// flag and memo are set together, so changing the flag this way also sends a memo value.
        /// </summary>
        public requestObj_trade_memo_update(string tid, int flag, string memo)
        {
            this.tid = tid;
            this.flag = flag;
            this.memo = memo;
        }

        public string tid { get; set; }
        public int flag { get; set; }
        public string memo { get; set; }
    }

    /// <summary>
    /// taobao.trade.memo.update 参数(只改旗帜)
    /// </summary>
    public class requestObj_trade_memo_update2
    {
        /// <summary>
        /// Has no memo property at all, so the serialized request carries no memo key, not even an
        /// empty one.
        /// </summary>
        public requestObj_trade_memo_update2(string tid, int flag)
        {
            this.tid = tid;
            this.flag = flag;
        }

        public string tid { get; set; }
        public int flag { get; set; }
    }

    /// <summary>
    /// cainiao.waybill.ii.get 参数(ParamWaybillCloudPrintApplyNewRequest)
    /// </summary>
    public class requestObj_cainiao_waybill_ii_get
    {
        /// <summary>
        /// The single trade_order_info is wrapped in a new one-element list; the sender and order
        /// objects are stored by reference, so later changes to them show in the request.
        /// </summary>
        public requestObj_cainiao_waybill_ii_get(string cp_code, requestParamsWaybillCloudPrintApplyNewRequest_sender sender, requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info trade_order_info)
        {
            this.cp_code = cp_code;
            this.sender = sender;
            trade_order_info_dtos = new List<requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info> { trade_order_info };
        }

        public string cp_code { get; set; }
        public requestParamsWaybillCloudPrintApplyNewRequest_sender sender { get; set; }
        public List<requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info> trade_order_info_dtos { get; set; }
    }

    /// <summary>
    /// 发件人
    /// </summary>
    public class requestParamsWaybillCloudPrintApplyNewRequest_sender
    {
        /// <summary>
        /// address uses the same type as the recipient's, so both sides carry the same province,
        /// city and detail fields.
        /// </summary>
        public requestParamsWaybillCloudPrintApplyNewRequest_sender(string name, string mobile, requestParamsWaybillCloudPrintApplyNewRequest_sender_address address)
        {
            this.name = name;
            this.mobile = mobile;
            this.address = address;
        }

        public string name { get; set; }
        public string mobile { get; set; }
        public requestParamsWaybillCloudPrintApplyNewRequest_sender_address address { get; set; }
    }

    /// <summary>
    /// 收件人
    /// </summary>
    public class requestParamsWaybillCloudPrintApplyNewRequest_recipient : requestParamsWaybillCloudPrintApplyNewRequest_sender
    {
        /// <summary>
        /// Adds no member: the constructor passes all three values to the sender's, so a recipient
        /// holds exactly the sender's fields.
        /// </summary>
        public requestParamsWaybillCloudPrintApplyNewRequest_recipient(string name, string mobile, requestParamsWaybillCloudPrintApplyNewRequest_sender_address address)
            : base(name, mobile, address)
        {
        }
    }

    /// <summary>
    /// 地址(发件人与收件人共用)
    /// </summary>
    public class requestParamsWaybillCloudPrintApplyNewRequest_sender_address
    {
        /// <summary>
        /// Only province, city and detail exist; there is no separate district or town field.
        /// </summary>
        public requestParamsWaybillCloudPrintApplyNewRequest_sender_address(string province, string city, string detail)
        {
            this.province = province;
            this.city = city;
            this.detail = detail;
        }

        public string province { get; set; }
        public string city { get; set; }
        public string detail { get; set; }
    }

    /// <summary>
    /// 取号的订单
    /// </summary>
    public class requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info
    {
        /// <summary>
        /// user_id is a long; object_id and template_url are stored as given, and the three child
        /// objects by reference.
        /// </summary>
        public requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info(string object_id, string template_url, long user_id,
            requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_object_list_information order_info,
            requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info package_info,
            requestParamsWaybillCloudPrintApplyNewRequest_recipient recipient)
        {
            this.object_id = object_id;
            this.template_url = template_url;
            this.user_id = user_id;
            this.order_info = order_info;
            this.package_info = package_info;
            this.recipient = recipient;
        }

        public string object_id { get; set; }
        public string template_url { get; set; }
        public long user_id { get; set; }
        public requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_object_list_information order_info { get; set; }
        public requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info package_info { get; set; }
        public requestParamsWaybillCloudPrintApplyNewRequest_recipient recipient { get; set; }
    }

    /// <summary>
    /// 订单渠道与订单号
    /// </summary>
    public class requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_object_list_information
    {
        /// <summary>
        /// The tid becomes the only entry of trade_order_list, so each entry built here covers one
        /// order.
        /// </summary>
        public requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_object_list_information(string order_channels_type, string tid)
        {
            this.order_channels_type = order_channels_type;
            trade_order_list = new List<string> { tid };
        }

        public string order_channels_type { get; set; }
        public List<string> trade_order_list { get; set; }
    }

    /// <summary>
    /// 包裹
    /// </summary>
    public class requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info
    {
        /// <summary>
        /// The item becomes the only entry of items; more can be added afterwards, since items is a
        /// settable List.
        /// </summary>
        public requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info(requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info_item item)
        {
            items = new List<requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info_item> { item };
        }

        public List<requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info_item> items { get; set; }
    }

    /// <summary>
    /// 包裹里的商品
    /// </summary>
    public class requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info_item
    {
        public requestParamsWaybillCloudPrintApplyNewRequest_trade_order_info_package_info_item(int count, string name)
        {
            this.count = count;
            this.name = name;
        }

        public int count { get; set; }
        public string name { get; set; }
    }
}
