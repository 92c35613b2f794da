/*
 * Declares option enums selecting how HTTP helper results and posted data are represented.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web;

namespace SiteCore
{
    /// <summary>
    /// Chooses whether cookies come back as text or a collection.
    /// </summary>
    public enum ResultCookieType
    {
        String,
        CookieCollection
    }
    public enum ResultType
    {
        String,
        Byte
    }
    public enum PostDataType
    {
        /// <summary>
        /// 字符串
        /// </summary>
        String,
        /// <summary>
        /// 字节流数据
        /// </summary>
        Byte,
        /// <summary>
        /// 文件路径
        /// </summary>
        FilePath
    }
}
