/*
 * Carries the paging query inputs that BaseHandler.GetPostStruct fills from a request; any field
 * it does not set keeps these defaults, and the totals start at zero.
 */
namespace SiteCore
{
    /// <summary>
    /// 分页查询条件
    /// </summary>
    public class DataStruct
    {
        public bool isExport;
        public string MainWhere = "";
        public string SecondWhere = "";
        public string Fileds = "*";
        public string Order = "";
        public string PrimaryKeys = "ID";
        public int PageSize = 20;
        public int CurrentPage = 1;
        public int TotalCount;
        public int TotalPage;
    }
}
