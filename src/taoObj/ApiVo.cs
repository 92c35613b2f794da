/*
 * Parameter object for the design system's order-tracking call. orderRemarks, reasonRemarks and
 * isSf start as empty strings, so an unset one goes out as "" rather than null, while afterFiles
 * starts null and the numbers start at 0.
 */
namespace SiteCore.taoObj.work_core_vo
{
    /// <summary>
    /// 设计系统订单跟踪(workCore)参数
    /// </summary>
    public class ApiVo
    {
        public string orderNumber { get; set; }

        public string actionName { get; set; }

        public int isDesign { get; set; }

        public int isOriginal { get; set; }

        public int remarkSign { get; set; }

        public string orderRemarks { get; set; } = "";

        public string reasonRemarks { get; set; } = "";

        public string isSf { get; set; } = "";

        public int demandExamine { get; set; }

        public double payment { get; set; }

        public double designFree { get; set; }

        public int responsibleId { get; set; }

        public string afterFiles { get; set; }
    }
}
