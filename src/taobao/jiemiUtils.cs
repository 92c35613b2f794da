/*
 * Wraps native calls from DrvInterface64.dll that check, key and decrypt a file in place.
 * ossFileDecrypt checks the file, loads the AES key through these calls, decrypts it, then checks
 * again and throws if the file still reads as encrypted.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace SiteCore.taobao
{
    public class jiemiUtils
    {
        [DllImport("DrvInterface64.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 DecFile(string filename);

        [DllImport("DrvInterface64.dll", CharSet = CharSet.Unicode)]
        public static extern int IsFileEncrypted(string filename);

        [DllImport("DrvInterface64.dll", CharSet = CharSet.Ansi)]
        public static extern void CreateUserKey(StringBuilder key, int len);

        [DllImport("DrvInterface64.dll", CharSet = CharSet.Ansi)]
        public static extern int InitAesKey(StringBuilder key, int len);

        [DllImport("DrvInterface64.dll")]
        public static extern int IsInitedAesKey();

        public static void ossFileDecrypt(string filePath)
        {
            // 调用解密
            int isOssEncrypted = IsFileEncrypted(filePath);
            // Decryption runs only when the native check returns 1 and the path exists; any other
            // result leaves the file untouched and raises no error.
            if (isOssEncrypted == 1 && System.IO.File.Exists(filePath))
            {
                {
                    // 密钥（OSS控制台平台级加密密钥页面获得）
                    String key = "YOUR_OSS_AES_KEY";
                    StringBuilder aesKey = new StringBuilder(key);
                    CreateUserKey(aesKey, key.Length);
                    CreateUserKey(aesKey, key.Length);
                    InitAesKey(aesKey, aesKey.Length);
                    IsInitedAesKey();

                    DecFile(filePath);
                    // A second check confirms that DecFile worked, since its UInt32 result is not
                    // read.
                    if (IsFileEncrypted(filePath) == 1)
                        throw new InvalidOperationException("文件解密失败:" + filePath);
                }
            }
        }
    }
}
