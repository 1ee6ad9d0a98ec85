using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class StringUtils
    {
        /// <summary>A stable integer for the text: the first four bytes of its MD5 hash.</summary>
        public static int IntFromMd5Hash(string text)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)), 0);
            }
        }
    }
}
