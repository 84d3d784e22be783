/*
 * Data shapes for the updater: the XML manifest with separate main and service file lists, a file
 * name with its version, and enums naming update kinds and start arguments.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AutoUpdate
{
    /// <summary>
    /// 更新配置文件
    /// </summary>
    public class Autoupdater
    {
        /// <summary>
        /// Initialized here so a manifest that lacks one of these lists still gives an empty list
        /// rather than null.
        /// </summary>
        public List<file> main = new List<file>();
        public List<file> service = new List<file>();
    }

    public class file
    {
        /// <summary>
        /// Version and Checkcode come from attributes of each file element, and value from its
        /// text.
        /// </summary>
        [XmlAttribute]
        public string Version;
        [XmlAttribute]
        public string Checkcode;
        [XmlText]
        public string value;
    }

    public class UpdateModel
    {
        public string FileName { get; set; }
        public string Version { get; set; }
    }

    public enum AutoUpdateType
    {
        startup,
        mainup,
        serviceup
    }

    public enum StartArgs
    {
        startup
    }
}
