/*
 * Posts order and product records as JSON to a form data platform and returns the platform's
 * errcode/errmsg reply. Both public methods only choose a form name and pass the bean to PostForm.
 * PostForm posts to webConfig.DataApiUrl + "/api/form/" + form + "/data" through the one shared
 * HttpHelper and parses the body into dataResponseVo. A null return means the body could not be
 * parsed, so callers must tell it apart from a parsed reply that carries an error code.
 */
using Newtonsoft.Json;

namespace SiteCore
{
    /// <summary>
    /// 表单数据平台接口
    /// </summary>
    public class dataHelper
    {
        private static HttpHelper data_http = new HttpHelper();

        /// <summary>
        /// 生产派单（发货）数据
        /// </summary>
        public static taobao.dataResponseVo CreateBoFahuo(dataSendOrderBean bean)
        {
            return PostForm("bo_fahuo", bean);
        }

        /// <summary>
        /// 新SPU数据
        /// </summary>
        public static taobao.dataResponseVo sendSpuInfo(taobao.dataSendSpuBean bean)
        {
            return PostForm("spu", bean);
        }

        /// <summary>
        /// The bean is serialized by its runtime type, so every public property is sent under its
        /// own name, null ones included.
        /// </summary>
        static taobao.dataResponseVo PostForm(string form, object bean)
        {
            HttpItem item = new HttpItem()
            {
                URL = webConfig.DataApiUrl + "/api/form/" + form + "/data",
                Method = "POST",
                ContentType = "application/json",
                Postdata = JsonConvert.SerializeObject(bean)
            };
            try
            {
                // Only JsonException is caught, so a body that is not valid JSON gives null, while
                // any other exception, from the request or elsewhere, reaches the caller.
                return JsonConvert.DeserializeObject<taobao.dataResponseVo>(data_http.GetHtml(item).Html);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The property names become the JSON keys unchanged, so renaming one changes the field the
    /// form receives; every value here is a string.
    /// </summary>
    public class dataSendOrderBean
    {
        public string Date1723191218572 { get; set; }
        public string RelevanceForm1723191634028 { get; set; }
        public string RelevanceForm1723191239149 { get; set; }
        public string Date1723193880305 { get; set; }
        public string Date1723193870660 { get; set; }
        public string LongText1723542734262 { get; set; }
        public string ShortText1723542735637 { get; set; }
        public string ShortText1723542736542 { get; set; }
        public string ShortText1723193907492 { get; set; }
        public string Number1723193919446 { get; set; }
        public string ShortText1723707899761 { get; set; }
        public string Radio1723534706288 { get; set; }
    }
}

namespace SiteCore.taobao
{
    public class dataSendSpuBean
    {
        public string ShortText1728890680485 { get; set; }
        public string ShortText1728890649488 { get; set; }
        public string shopId { get; set; }
        public string Date1728891156995 { get; set; }
    }

    public class dataResponseVo
    {
        public string errcode { get; set; }
        public string errmsg { get; set; }
    }
}
