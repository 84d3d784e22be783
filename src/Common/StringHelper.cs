/*
 * Shared values for the updater: the manifest file name, the update URL read from appSettings, the
 * cancel prompt texts and a current time stamp.
 */
using System;
using System.Configuration;

namespace Common
{
    public static class StringHelper
    {
        public const string XML_FileName = "update.xml";
        public const string UpdateXML = XML_FileName;
        /// <summary>
        /// Null when appSettings has no UpdateUrl key.
        /// </summary>
        public static readonly string UpdateUrl = ConfigurationManager.AppSettings["UpdateUrl"];
        public const string IsCancelUpdate = "正在更新，确定要取消更新吗？";
        public const string Warning = "警告";

        public static long TimeStamp
        {
            // Milliseconds since the Unix epoch in UTC, truncated to a whole number.
            get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
        }
    }
}
