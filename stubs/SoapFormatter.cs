// Stand-in for System.Runtime.Serialization.Formatters.Soap.SoapFormatter, which .NET does not
// have. It holds only what welmeLor.Serialization calls: the object graph is written as XML by
// .NET's DataContractSerializer (which takes [Serializable] types field by field) inside an
// element that names the graph's type, and read back the same way.
using System.IO;
using System.Xml;

namespace System.Runtime.Serialization.Formatters.Soap {
    public class SoapFormatter {
        private const string GraphElement = "Graph";
        private const string TypeAttribute = "Type";

        public void Serialize(Stream serializationStream, object graph) {
            XmlWriterSettings settings = new XmlWriterSettings { CloseOutput = false, Indent = true };
            using (XmlWriter writer = XmlWriter.Create(serializationStream, settings)) {
                writer.WriteStartElement(GraphElement);
                writer.WriteAttributeString(TypeAttribute, graph.GetType().AssemblyQualifiedName);
                new DataContractSerializer(graph.GetType()).WriteObject(writer, graph);
                writer.WriteEndElement();
            }
        }

        public object Deserialize(Stream serializationStream) {
            XmlReaderSettings settings = new XmlReaderSettings { CloseInput = false };
            using (XmlReader reader = XmlReader.Create(serializationStream, settings)) {
                reader.MoveToContent();
                Type type = Type.GetType(reader.GetAttribute(TypeAttribute), true);
                reader.ReadStartElement(GraphElement);
                return new DataContractSerializer(type).ReadObject(reader);
            }
        }
    }
}
