// Stand-in for SharpSerializer (Polenter.Serialization), which no registry here serves: it hands on to DataContractSerializer, always in binary XML.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Polenter.Serialization
{
    public class SharpSerializer
    {
        public SharpSerializer(bool binarySerialization)
        {
        }

        /// <summary>
        /// Deserialize refuses a type that does not derive from this one.
        /// </summary>
        public Type BaseType { get; set; } = typeof(object);

        public void Serialize(object data, Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(data.GetType().AssemblyQualifiedName);
            }

            using (var xml = XmlDictionaryWriter.CreateBinaryWriter(stream, null, null, false))
            {
                new DataContractSerializer(data.GetType()).WriteObject(xml, data);
            }
        }

        public object Deserialize(Stream stream)
        {
            Type type;
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                type = Type.GetType(reader.ReadString(), true);
            }

            if (!BaseType.IsAssignableFrom(type))
            {
                throw new SerializationException(type + " is not a " + BaseType);
            }

            using (var xml = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                return new DataContractSerializer(type).ReadObject(xml);
            }
        }
    }
}
