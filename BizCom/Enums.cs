namespace BizCom
{
    /// <summary>
    /// 订单 (CE_ErpTradeCell.OrderState) 状态: -1 待审核, 0 未排单, 2 待派设计, 3 待设计, 4 设计中,
    /// 5 设计完成/待下单, 6 下单完成, 7 已发货, 8 交易完成, 9 关闭
    /// </summary>
    public enum OrderState
    {
        Init = 0,
        HaveDesign = 2,
        Producte = 3,
        DESIGNING = 4,
        FinishDesign = 5,
        WaitPlaceOrder = 5,
        Complete = 6,
        HavePlaceOrder = 7,
        TradeComplete = 8,
        CloseOrder = 9
    }

    /// <summary>
    /// 订单状态 (发货段)
    /// </summary>
    public enum EnumOrderState
    {
        Placed = 6,
        Shipped = 7
    }

    /// <summary>
    /// 是否已处理 (CE_ErpExpressInfo.isMultiDelivery, 0 未处理)
    /// </summary>
    public enum EnumCeIsApply
    {
        Apply = 1
    }

    /// <summary>
    /// 订单进度 (CE_ErpSukuraData.status): 1 新单, 2 设计共创, 3 完成查货, 4 发货, 5 打回
    /// </summary>
    public enum SukuraStatusEnum
    {
        FinishCheckGoods = 3,
        Deliver = 4
    }

    /// <summary>
    /// 订单来源 (CE_ErpTradeCellExtend.orderFrom)
    /// </summary>
    public enum originType
    {
        yuanType = 1
    }

    /// <summary>
    /// 订单类型 (CE_ErpTradeCellExtend.orderType): 原单, 补差价单 (同 CE_ErpTrade.orderType 20)
    /// </summary>
    public enum orderType
    {
        oldType = 10,
        changeType = 20
    }

    /// <summary>
    /// 消息提醒类型 (CE_ErpMessageTip.type)
    /// </summary>
    public enum MessageState
    {
        退款中 = 1
    }
}
