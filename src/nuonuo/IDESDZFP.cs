using System.Runtime.InteropServices;

namespace SiteCore.nuonuo
{
    [Guid("88433774-746B-4B6D-B043-471EBEC31718")]
    public interface IDESDZFP
    {
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="content">加密报文，请为UTF-8格式</param>
        /// <returns>
        /// 加密后base64格式编码字符串,如数据为左边是错误代码。
        /// </returns>
        string Encrypt(string content);
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="ciphertext">解密报文，请提供base64格式的编码</param>
        /// <returns>
        /// 解密后UTF-8格式编码数据字符串，如数据为左边是错误代码。
        /// </returns>
        string Decrypt(string ciphertext);
    }
}
