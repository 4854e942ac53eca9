using System;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

namespace ClientRuntime
{
    /// <summary>
    /// Provides tools to store a serialized(Bytes) object as a string and vice versa.
    /// </summary>
    public class SerializationTools
    {
        /// <summary>
        /// Takes an objet as an argument and returns a serialised string
        /// </summary>
        public static string jsonSerialize(Object obj, Type type)
        {
            MemoryStream msObj = new MemoryStream();
            DataContractJsonSerializer js = new DataContractJsonSerializer(type);
            js.WriteObject(msObj, obj);
            // Rewinding is needed so the reader starts at the written JSON instead of at the end
            // of the stream.
            msObj.Position = 0;
            // The reader uses UTF-8 detection by default, which matches the serializer's UTF-8
            // output.
            StreamReader sr = new StreamReader(msObj);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Takes a serialized object as an argument and returns the correspondant object
        /// </summary>
        public static object jsonDeserialize(String objectData, Type type)
        {
            DataContractJsonSerializer js = new DataContractJsonSerializer(type);
            object obj;
            // The input is encoded as UTF-8 because that is what the serializer reads by default.
            using (MemoryStream msObj = new MemoryStream(Encoding.UTF8.GetBytes(objectData)))
            {
                obj = js.ReadObject(msObj);
            }
            return obj;
        }
    }
}
