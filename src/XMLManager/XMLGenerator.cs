using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public class XMLGenerator
    {
        /// <summary>
        /// Writes an object of the given type into an XML string
        /// </summary>
        public static string CreateXMLString(object Obj, Type ObjType)
        {
            XmlSerializer serializer = new XmlSerializer(ObjType);
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, Obj);
                return writer.ToString();
            }
        }
    }
}
