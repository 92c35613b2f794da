/*
 * ActiveRecord entity for the site access settings row, with a lookup by key and a delete by key.
 */
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 站点访问设置: IP 白名单 (表 SiteInfo)
    /// </summary>
    [ActiveRecord("SiteInfo")]
    public class SiteInfo : ComBase<SiteInfo>
    {
        /// <summary>
        /// The key is assigned, so the caller must set id before saving; the database does not
        /// generate it.
        /// </summary>
        [PrimaryKey(PrimaryKeyType.Assigned, "id")]
        public string id { get; set; }
        /// <summary>白名单 IP</summary>
        [Property("ip_white_list")]
        public string ip_white_list { get; set; }
        [Property("remark")]
        public string remark { get; set; }
        /// <summary>1: 启用白名单</summary>
        [Property("open_ip_white_list")]
        public int open_ip_white_list { get; set; }

        public SiteInfo GetSiteInfoById(string id)
        {
            return Get(id);
        }

        public static void DelById(string id)
        {
            SiteInfo site = Get(id);
            // Deleting an id that does not exist does nothing.
            if (site != null) site.Delete();
        }
    }
}
