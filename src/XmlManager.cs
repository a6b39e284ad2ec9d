/*
 * Converts objects to and from XML with XmlSerializer and wraps the XML bytes in Base64 text
 * because NonCriptare returns false. Get reads a file or a string and falls back to a new T when
 * reading or deserializing fails. Save and GetXml let exceptions reach the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;

namespace Garsafen.PTZAssistant.Managers
{
    public class XmlManager
    {
        public static bool NonCriptare
        {
            get
            {
                // Returning false selects the Base64 branches in Get and GetXml.
                return false;
            }
        }
        public static T Get<T>(string path) where T : class, new()
        {
            T ret = new T();
            try
            {
                string file = File.ReadAllText(path);
                ret = Get<T>(file, true);
            }
            catch
            {
            }
            return ret;
        }

        public static T Get<T>(string xml, bool leggiStringa) where T : class , new()
        {
            T ret = default(T);
            try
            {
                byte[] stringaInByte;
                if (!NonCriptare)
                {
                    stringaInByte = Convert.FromBase64String(xml);
                }
                else
                {
                    stringaInByte = Encoding.Default.GetBytes(xml);
                }

                MemoryStream memoryStream = new MemoryStream(stringaInByte);
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                // The as cast yields null instead of throwing if the result is not a T.
                ret = xmlSerializer.Deserialize(memoryStream) as T;
            }
            catch
            {
                ret = new T();
            }
            return ret;
        }

        public static void Save<T>(string FullPath, object lista)
        {
            string ret = GetXml(lista);
            // Overwrites the file with the Base64 text.
            File.WriteAllText(FullPath, ret);
        }

        public static string GetXml(object lista)
        {
            string ret = string.Empty;
            // The serializer is built for the object's runtime type, so a derived object is
            // written with its own members; a null argument throws here.
            XmlSerializer serializer = new XmlSerializer(lista.GetType());
            using (var memoryStream = new MemoryStream())
            {
                serializer.Serialize(memoryStream, lista);
                byte[] bytesStringaXml = memoryStream.ToArray();
                if (!NonCriptare)
                {
                    ret = Convert.ToBase64String(bytesStringaXml);
                }
                else
                {
                    ret = Encoding.Default.GetString(bytesStringaXml);
                }
            }
            return ret;
        }
    }
}
