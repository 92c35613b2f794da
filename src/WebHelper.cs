/*
 * Creates a BizCom object from its short class name through its public parameterless constructor,
 * and returns null when no such type exists.
 */
using System.Reflection;

namespace SiteCore
{
    public static class WebHelper
    {
        /// <summary>
        /// 按类名取 BizCom 中的对象
        /// </summary>
        public static object GetReflectionObject(string className)
        {
            return Assembly.Load("BizCom").CreateInstance("BizCom." + className);
        }
    }
}
