/*
 * Computes a file's MD5 digest as a 32-character uppercase hex string with no separators.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Common
{
    public static class Security
    {
        /// <summary>
        /// 文件的MD5(十六进制)
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            using (FileStream file = File.OpenRead(fileName))
            using (MD5 md5 = MD5.Create())
            {
                // BitConverter yields text like "0A-1B"; removing the dashes leaves "0A1B".
                return BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "");
            }
        }
    }
}
