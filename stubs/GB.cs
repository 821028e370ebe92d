// Stand-in for GB of RenleVan.Tools, the maker's helper library, which no registry serves:
// only the two members that EDeklaracje calls, written from their callers.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RenleVan.Tools
{
    public static class GB
    {
        /// <summary>
        /// The message of the exception followed by those of its inner exceptions, a line each.
        /// </summary>
        public static string GetException(Exception ex)
        {
            var text = new StringBuilder();
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (text.Length > 0) text.Append(Environment.NewLine);
                text.Append(current.Message);
            }
            return text.ToString();
        }

        /// <summary>
        /// The object serialized with XmlSerializer as UTF-8 XML text.
        /// </summary>
        public static string GetXmlStringUtf8(object value)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
