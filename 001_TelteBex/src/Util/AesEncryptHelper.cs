/*
 * Always throws NotSupportedException, whatever the arguments, naming only the source file's name.
 * No file is read or written.
 */
using System;

namespace TelteBex.Util
{
    /// <summary>
    /// 分析脚本解密。脚本是产品隐藏的资源，其密钥已去除：这里不解密，一律拒绝。
    /// 调用方记录并抛出该异常，软解析在这一步以 -1 结束。
    /// </summary>
    public static class AesEncryptHelper
    {
        public static void DecryptFile(string sourceFile, string targetFile, string password)
        {
            throw new NotSupportedException(string.Format("分析脚本 {0} 不能解密：解密密钥不随客户端提供", System.IO.Path.GetFileName(sourceFile)));
        }
    }
}
