using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public class XMLParser
    {
        // null where the file is not an XML document of that type
        public object ParseXML(string fileName, Type type)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                try
                {
                    // XmlSerializer reports unreadable content, including an empty file, as
                    // InvalidOperationException. A missing file still throws from OpenRead.
                    return new XmlSerializer(type).Deserialize(stream);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }
    }
}
