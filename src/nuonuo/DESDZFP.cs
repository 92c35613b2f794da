// Stand-in for Nuonuo's DESDZFP encryption component (vendor COM, see IDESDZFP.cs): DES with the NuonuoDesKey setting, base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SiteCore.nuonuo
{
    public static class DESDZFP
    {
        /// <summary>
        /// 加密：UTF-8报文 → DES(CBC, 密钥即向量) → base64
        /// </summary>
        public static string Encrypt(string content)
        {
            byte[] key = Encoding.UTF8.GetBytes(webConfig.NuonuoDesKey);
            byte[] data = Encoding.UTF8.GetBytes(content);
            using (DES des = DES.Create())
            using (ICryptoTransform enc = des.CreateEncryptor(key, key))
                return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
        }
    }
}
