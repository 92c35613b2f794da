/*
 * Exposes entries from the appSettings section of Web.config as static readonly strings, which are
 * read once when the type is first used; a missing key gives null. The lt-prefixed properties
 * choose, on each read, between a local URL and a normal URL for file site, upload and download
 * addresses, based on an islocal request cookie. updateUpWebUrl rewrites the five normal URL keys
 * in Web.config on disk through updateAppSettings and then refreshes the section. After that,
 * later ConfigurationManager reads see the new values, while the readonly fields keep the values
 * they had at startup.
 */
using System;
using System.Configuration;
using System.Web;
using System.Xml;

namespace SiteCore
{
    /// <summary>
    /// web.config配置文件信息
    /// </summary>
    public class webConfig
    {
        /// <summary>
        /// True only when the request has an islocal cookie whose value is exactly "1"; a missing
        /// cookie or any other value, such as "0" or "true", gives false. It reads
        /// HttpContext.Current, so the lt properties below need a live request.
        /// </summary>
        private static bool isLocal()
        {
            if (HttpContext.Current.Request.Cookies["islocal"] == null)
                return false;
            else if (HttpContext.Current.Request.Cookies["islocal"].Value == "1")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Like every field in this class, this is set once by the static initializer, so a later
        /// edit to Web.config does not reach it within the same application domain.
        /// </summary>
        public static readonly string SiteVer = ConfigurationManager.AppSettings["SiteVersion"];
        /// <summary>
        /// 本地/ip替换
        /// </summary>
        public static string ltFileSiteUrl
        {
            get
            {
                // For example, a request carrying islocal=1 gets LocalFileSiteUrl, and a request
                // without the cookie gets FileSiteUrl.
                if (isLocal())
                    return LocalFileSiteUrl;
                else
                    return FileSiteUrl;
            }
        }
        /// <summary>
        /// 本地/ip替换
        /// </summary>
        public static string ltDownLoadUrl
        {
            get
            {
                // This uses the same cookie test, evaluated again on every read, so two requests
                // served at the same time can receive different addresses.
                if (isLocal())
                    return LocalDownLoadUrl;
                else
                    return DownLoadUrl;
            }
        }
        /// <summary>
        /// 本地/ip替换
        /// </summary>
        public static string ltSimDownLoadUrl
        {
            get
            {
                if (isLocal())
                    return LocalSimDownLoadUrl;
                else
                    return SimDownLoadUrl;
            }
        }
        /// <summary>
        /// 本地/ip替换
        /// </summary>
        public static string ltUploadUrl
        {
            get
            {
                if (isLocal())
                    return LocalUploadUrl;
                else
                    return UploadUrl;
            }
        }
        /// <summary>
        /// 本地/ip替换
        /// </summary>
        public static string ltSimUploadUrl
        {
            get
            {
                if (isLocal())
                    return LocalSimUploadUrl;
                else
                    return SimUploadUrl;
            }
        }
        /// <summary>
        /// 更新外网地址
        /// </summary>
        /// <param name="ipUrl"></param>
        public static void updateUpWebUrl(string ipUrl)
        {
            //更新外网地址
            updateAppSettings("SimDownLoadUrl", $"http://{ipUrl}:8088/simdownload.aspx");
            updateAppSettings("DownLoadUrl", $"http://{ipUrl}:8088/download.aspx");
            updateAppSettings("FileSiteUrl", $"http://{ipUrl}:8088/");
            updateAppSettings("UploadUrl", $"http://{ipUrl}:8088/uploadFile.aspx");
            updateAppSettings("SimUploadUrl", $"http://{ipUrl}:8088/simUploadFile.aspx");
            // RefreshSection drops the cached appSettings so the next
            // ConfigurationManager.AppSettings read loads the saved file; it does not re-run the
            // static readonly initializers below.
            ConfigurationManager.RefreshSection("appSettings");
        }
        /// <summary>
        /// 更新web.config信息
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        public static void updateAppSettings(string keyName, string keyValue)
        {
            XmlDocument xDoc = new XmlDocument();
            // Any failure in loading, lookup or saving is caught and discarded, so the method
            // returns normally and callers such as updateUpWebUrl get no sign that a key was not
            // written.
            try
            {
                // The target is the application root reported by HttpRuntime plus Web.config,
                // which is the running site's own configuration file.
                string root = HttpRuntime.AppDomainAppPath.ToString() + "Web.config";
                //载入配置文件web.config
                xDoc.Load(root);
                // If the file has no appSettings node, xNode is null and the next line throws,
                // which ends in the catch below.
                XmlNode xNode = xDoc.SelectSingleNode("//appSettings");
                // The XPath begins with //, so it searches the whole document, not only under
                // appSettings, and returns the first add element whose key equals keyName. Because
                // keyName sits inside single quotes, a name containing a quote makes the
                // expression invalid and ends in the catch.
                XmlElement xElem1 = (XmlElement)xNode.SelectSingleNode("//add[@key='" + keyName + "']");
                // A key that is absent is not added, and the file is saved only when an existing
                // entry was changed.
                if (xElem1 != null)
                {
                    xElem1.SetAttribute("value", keyValue);//设置add的属性value的值
                    xDoc.Save(root);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// These two name and scope the login cookie that WebCookie writes and expires.
        /// </summary>
        public static readonly string CookieName = ConfigurationManager.AppSettings["CookieName"];
        public static readonly string SiteDomain = ConfigurationManager.AppSettings["SiteDomain"];
        public static readonly string SiteName = ConfigurationManager.AppSettings["SiteName"];
        public static readonly string SiteUrl = ConfigurationManager.AppSettings["SiteUrl"];
        /// <summary>
        /// Path settings are kept as the raw configured strings, with no check of separators or of
        /// whether the folder exists.
        /// </summary>
        public static readonly string tmpImgPath = ConfigurationManager.AppSettings["ImageTmpPath"];
        public static readonly string instPath = ConfigurationManager.AppSettings["instPath"];
        public static readonly string ewuPath = ConfigurationManager.AppSettings["ewuPath"];
        public static readonly string assnPath = ConfigurationManager.AppSettings["assnPath"];
        public static readonly string expertPath = ConfigurationManager.AppSettings["expertPath"];
        public static readonly string conPath = ConfigurationManager.AppSettings["conPath"];
        public static readonly string opinionPath = ConfigurationManager.AppSettings["opinionPath"];
        public static readonly string disPath = ConfigurationManager.AppSettings["disPath"];
        public static readonly string userPicPath = ConfigurationManager.AppSettings["UserPicPath"];
        public static readonly string runUserPicPath = ConfigurationManager.AppSettings["RunUserPicPath"];
        public static readonly string userLuckPath = ConfigurationManager.AppSettings["UserLuckPath"];
        public static readonly string shopPath = ConfigurationManager.AppSettings["shopPath"];
        public static readonly string umPicPath = ConfigurationManager.AppSettings["UmPicPath"];
        public static readonly string framework = ConfigurationManager.AppSettings["framework"];
        public static readonly string sqllite = ConfigurationManager.AppSettings["sqllite"];
        public static readonly string duUserPath = ConfigurationManager.AppSettings["DuUserPath"];
        public static readonly string wsPath = ConfigurationManager.AppSettings["wsPath"];
        public static readonly string xiuPath = ConfigurationManager.AppSettings["xiuPath"];
        public static readonly string xiuUserPicPath = ConfigurationManager.AppSettings["xiuUserPicPath"];
        
        public static readonly string dbPath = ConfigurationManager.AppSettings["dbPath"];
        public static readonly string dbdownPath = ConfigurationManager.AppSettings["dbdownPath"];
        
        public static readonly string dbBasePath = ConfigurationManager.AppSettings["dbBasePath"];
        public static readonly string erpPath = ConfigurationManager.AppSettings["erpPath"];
        public static readonly string labPath = ConfigurationManager.AppSettings["labPath"];
        public static readonly string logPath = ConfigurationManager.AppSettings["logPath"];
        public static readonly string WeiXinPicPath = ConfigurationManager.AppSettings["WeiXinPicPath"];
        public static readonly string ApplyState = ConfigurationManager.AppSettings["ApplyState"];
        public static readonly string GetTmc = ConfigurationManager.AppSettings["GetTmc"];

        /// <summary>
        /// These five are the keys updateUpWebUrl rewrites on disk. Because the fields are
        /// readonly, the lt properties keep returning the startup values until the application
        /// domain loads again.
        /// </summary>
        public static readonly string UploadUrl = ConfigurationManager.AppSettings["UploadUrl"];
        public static readonly string SimUploadUrl = ConfigurationManager.AppSettings["SimUploadUrl"];
        public static readonly string DownLoadUrl = ConfigurationManager.AppSettings["DownLoadUrl"];
        public static readonly string SimDownLoadUrl = ConfigurationManager.AppSettings["SimDownLoadUrl"];
        public static readonly string FileSiteUrl = ConfigurationManager.AppSettings["FileSiteUrl"];
        /// <summary>
        /// These are the local counterparts returned by the lt properties when the islocal cookie
        /// is "1"; no method here writes them.
        /// </summary>
        public static readonly string LocalUploadUrl = ConfigurationManager.AppSettings["LocalUploadUrl"];
        public static readonly string LocalSimUploadUrl = ConfigurationManager.AppSettings["LocalSimUploadUrl"];
        public static readonly string LocalDownLoadUrl = ConfigurationManager.AppSettings["LocalDownLoadUrl"];
        public static readonly string LocalSimDownLoadUrl = ConfigurationManager.AppSettings["LocalSimDownLoadUrl"];
        public static readonly string LocalFileSiteUrl = ConfigurationManager.AppSettings["LocalFileSiteUrl"];
        public static readonly string SampleOrderSupplier = ConfigurationManager.AppSettings["SampleOrderSupplier"];
        public static readonly string PlaceDesigner_id = ConfigurationManager.AppSettings["PlaceDesigner_id"];
        public static readonly string PlaceChangeId = ConfigurationManager.AppSettings["PlaceChangeId"];
        public static readonly string PlaceOldCusId = ConfigurationManager.AppSettings["PlaceOldCusId"];
       

        public static readonly string OldCusPartShopId = ConfigurationManager.AppSettings["OldCusPartShopId"];
        public static readonly string OldCusPart1ShopId = ConfigurationManager.AppSettings["OldCusPart1ShopId"];
        public static readonly string OldCusPart2ShopId = ConfigurationManager.AppSettings["OldCusPart2ShopId"];
        public static readonly string OldCusPartShopDesigner = ConfigurationManager.AppSettings["OldCusPartShopDesigner"];
        public static readonly string OldCusPartShopDesigner1 = ConfigurationManager.AppSettings["OldCusPartShopDesigner1"];
        public static readonly string OldCusPartShopDesigner2 = ConfigurationManager.AppSettings["OldCusPartShopDesigner2"];
        public static readonly string Fengjiutie_supid = ConfigurationManager.AppSettings["Fengjiutie_supid"];

        /// <summary>
        /// Switch, interval and time settings are kept as strings without parsing here, so a
        /// missing key leaves null and a malformed number is not detected at startup.
        /// </summary>
        public static readonly string Refund_Switch = ConfigurationManager.AppSettings["Refund_Switch"];
        public static readonly string Refund_Interval = ConfigurationManager.AppSettings["Refund_Interval"];
        public static readonly string Refund_Time = ConfigurationManager.AppSettings["Refund_Time"];
        public static readonly string UnusualOrder_Switch = ConfigurationManager.AppSettings["UnusualOrder_Switch"];
        public static readonly string UnusualOrder_Interval = ConfigurationManager.AppSettings["UnusualOrder_Interval"];
        /// <summary>
        /// These settings hold SQL text exactly as configured; this class passes it on without any
        /// check.
        /// </summary>
        public static readonly string UnusualOrder_CheckDesignSQL = ConfigurationManager.AppSettings["UnusualOrder_CheckDesignSQL"];
        public static readonly string UnusualOrder_CheckPlaceSQL = ConfigurationManager.AppSettings["UnusualOrder_CheckPlaceSQL"];
        public static readonly string UnusualOrder_CheckDeliverySQL = ConfigurationManager.AppSettings["UnusualOrder_CheckDeliverySQL"];
        public static readonly string Dispatch_Switch = ConfigurationManager.AppSettings["Dispatch_Switch"];
        public static readonly string Dispatch_Interval = ConfigurationManager.AppSettings["Dispatch_Interval"];
        public static readonly string Dispatch_TimeList = ConfigurationManager.AppSettings["Dispatch_TimeList"];
        public static readonly string DayClear_Switch = ConfigurationManager.AppSettings["DayClear_Switch"];
        public static readonly string DayClear_Interval = ConfigurationManager.AppSettings["DayClear_Interval"];
        public static readonly string DayClear_Time = ConfigurationManager.AppSettings["DayClear_Time"];
        public static readonly string DayClear_ClearSQL = ConfigurationManager.AppSettings["DayClear_ClearSQL"];
        public static readonly string OrderOlder_id = ConfigurationManager.AppSettings["OrderOlder_id"];
        public static readonly string OldCustomerDesigner_id = ConfigurationManager.AppSettings["OldCustomerDesigner_id"];

        //客户档案表机构号
        public static readonly string PlaceOrgId = ConfigurationManager.AppSettings["PlaceOrgId"];
        //账户表机构号
        public static readonly string OrgId = ConfigurationManager.AppSettings["OrgId"];
        //机构号
        public static readonly string HhOrgId = ConfigurationManager.AppSettings["HhOrgId"];
        //机构号
        public static readonly string ZsOrgId = ConfigurationManager.AppSettings["ZsOrgId"];
        //机构号
        public static readonly string ZfOrgId = ConfigurationManager.AppSettings["ZfOrgId"];

        //外部接口地址
        public static readonly string TaobaoApiUrl = ConfigurationManager.AppSettings["TaobaoApiUrl"];
        /// <summary>
        /// Endpoint settings are read as plain strings like the rest; nothing here checks that they
        /// form valid URLs.
        /// </summary>
        public static readonly string TaobaoOpenUrl = ConfigurationManager.AppSettings["TaobaoOpenUrl"];
        public static readonly string DesignApiUrl = ConfigurationManager.AppSettings["DesignApiUrl"];
        public static readonly string NuonuoUrl = ConfigurationManager.AppSettings["NuonuoUrl"];
        public static readonly string NuonuoDesKey = ConfigurationManager.AppSettings["NuonuoDesKey"];
        public static readonly string KiyUrl = ConfigurationManager.AppSettings["KiyUrl"];
        public static readonly string WxApiUrl = ConfigurationManager.AppSettings["WxApiUrl"];
        public static readonly string CainiaoLinkUrl = ConfigurationManager.AppSettings["CainiaoLinkUrl"];
        public static readonly string DataApiUrl = ConfigurationManager.AppSettings["DataApiUrl"];




    }
}
