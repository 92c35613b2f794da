using System;
using SQLData;

namespace BizCom
{
    /// <summary>
    /// 订单日志 (表 CE_ErpTradeLog) 与设计师工价日志 (表 CE_ErpDesignerBillLog)
    /// </summary>
    public static class LogHelper
    {
        static string Q(string s)
        {
            return (s ?? "").Replace("'", "''");
        }

        /// <summary>
        /// 记录订单日志
        /// </summary>
        /// <param name="ctid">订单号</param>
        /// <param name="userId">操作人, 0 为系统</param>
        /// <param name="content">内容</param>
        /// <param name="orderState">操作时的订单状态</param>
        /// <param name="logType">0 流程日志, 1 人工标记/确认</param>
        public static void addLog(string ctid, int userId, string content, int orderState, int logType = 0)
        {
            try
            {
                DbHelper.DbConn.ExecuteNonQuery(string.Format("insert into CE_ErpTradeLog(ctid,UserId,Content,OrderState,LogType,CreateTime) values('{0}',{1},'{2}',{3},{4},getdate())",
                    Q(ctid), userId, Q(content), orderState, logType));
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, "订单日志写入失败," + ctid + "," + content + "," + ex.Message);
            }
        }

        /// <summary>
        /// 记录设计师工价变动日志
        /// </summary>
        /// <param name="tid">订单号</param>
        /// <param name="userId">操作人, 0 为系统</param>
        /// <param name="content">内容</param>
        /// <param name="userName">操作人名称</param>
        /// <param name="logType">日志类型</param>
        public static void addDesignerBillLog(string tid, int userId, string content, string userName, int logType = 0)
        {
            try
            {
                DbHelper.DbConn.ExecuteNonQuery(string.Format("insert into CE_ErpDesignerBillLog(tid,UserId,UserName,Content,LogType,CreateTime) values('{0}',{1},'{2}','{3}',{4},getdate())",
                    Q(tid), userId, Q(userName), Q(content), logType));
            }
            catch (Exception ex)
            {
                XLog.SaveLog(0, "工价日志写入失败," + tid + "," + content + "," + ex.Message);
            }
        }
    }
}
