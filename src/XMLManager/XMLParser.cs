using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public class XMLParser
    {
        /// <summary>
        /// Reads an object of the given type from an XML file
        /// </summary>
        public static object ParseXML(string FilePath, Type ObjType)
        {
            XmlSerializer serializer = new XmlSerializer(ObjType);
            using (StreamReader reader = new StreamReader(FilePath))
            {
                return serializer.Deserialize(reader);
            }
        }
    }
}
