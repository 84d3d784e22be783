/*
 * Turns XML into objects with XmlSerializer, either from an already open stream or from a local
 * path or URL that XmlReader opens itself; both overloads return null instead of throwing for
 * unusable input.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Common
{
    public class CommXmlSerialize
    {
        /// <summary>
        /// 反序列化，不是有效的文档时返回null
        /// </summary>
        public T XmlDeserializeObject<T>(Stream stream) where T : class
        {
            try
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is caught, which is how XmlSerializer reports
                // malformed or mismatched XML; any other exception reaches the caller.
                return null;
            }
        }

        /// <summary>
        /// 从本地路径或网址反序列化，不存在或不是有效的文档时返回null
        /// </summary>
        public T XmlDeserializeObject<T>(string path) where T : class
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                // Every exception is caught here, so a missing file, a network failure and bad XML
                // all look the same to the caller.
                return null;
            }
        }
    }
}
