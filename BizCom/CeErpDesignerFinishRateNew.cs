/*
 * Maps a per-designer daily snapshot of completion figures, with counts as integers and several
 * rate and amount values as strings. Del removes every row of one day with a single raw SQL
 * statement over a half-open ctime range, without loading any entities.
 */
using System;
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 设计师每日完成率快照 (表 Ce_ErpDesignerFinishRateNew)
    /// </summary>
    [ActiveRecord("Ce_ErpDesignerFinishRateNew")]
    public class CeErpDesignerFinishRateNew : ComBase<CeErpDesignerFinishRateNew>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("did")]
        public int did { get; set; }
        [Property("name")]
        public string name { get; set; }
        [Property("orgid")]
        public int orgid { get; set; }
        [Property("refund")]
        public int refund { get; set; }
        [Property("onRefund")]
        public string onRefund { get; set; }
        [Property("Amount")]
        public string Amount { get; set; }
        [Property("AllOrder")]
        public int AllOrder { get; set; }
        [Property("FinalizationRate")]
        public int FinalizationRate { get; set; }
        [Property("FinalizationRate2")]
        public int FinalizationRate2 { get; set; }
        [Property("splitSum")]
        public int splitSum { get; set; }
        [Property("csplitum")]
        public int csplitum { get; set; }
        [Property("afterSaleSum")]
        public int afterSaleSum { get; set; }
        [Property("resolutionSum")]
        public int resolutionSum { get; set; }
        [Property("onFinalizationRate")]
        public string onFinalizationRate { get; set; }
        /// <summary>快照日</summary>
        [Property("ctime")]
        public DateTime? ctime { get; set; }
        [Property("Createtime")]
        public DateTime? Createtime { get; set; }

        /// <summary>删掉某日 (yyyy-MM-dd HH:mm:ss, 当日零点) 的快照</summary>
        public static void Del(string dayStart)
        {
            // Convert.ToDateTime parses with the current culture, throws FormatException on text
            // it cannot read, and turns null into DateTime.MinValue. Date then drops the time
            // part, so an input at 15:30 still deletes from midnight of that day.
            DateTime day = Convert.ToDateTime(dayStart).Date;
            // Both bounds are formatted as dates only, which gives the range [day, day+1): rows
            // stamped exactly at midnight of the next day are kept, and every time within the day
            // itself is deleted.
            ExecuteNonQuery(string.Format("delete from Ce_ErpDesignerFinishRateNew where ctime>='{0:yyyy-MM-dd}' and ctime<'{1:yyyy-MM-dd}'", day, day.AddDays(1)));
        }
    }
}
