/*
 * Design-system reply of a code and a message, both set by the only constructor.
 */
namespace SiteCore.taoObj
{
    /// <summary>
    /// 设计系统接口返回
    /// </summary>
    public class designApiResponseVo
    {
        public designApiResponseVo(int code, string msg)
        {
            this.code = code;
            this.msg = msg;
        }

        public int code { get; set; }

        public string msg { get; set; }
    }
}
