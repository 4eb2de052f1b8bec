/*
 * A List that serializes itself to XML as a run of item elements, each wrapping one value element
 * that holds an XmlSerializer-style rendering of an entry. WriteXml emits entries in list order
 * and adds a type attribute when an entry's runtime type differs from T. ReadXml walks the same
 * shape back and appends each value to the list.
 */
namespace Universal.Common.Collections
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using Universal.Common.Serialization;

    [XmlRoot("Dictionary")]
    public class SerializableList<T> : List<T>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads one tag element holding one serialized value. A type attribute is accepted only
        /// when it names TSomething's assembly-qualified type (case-insensitive); any other name
        /// leaves t null and throws before the element is consumed. A value that fails to
        /// deserialize is swallowed and yields default(TSomething), so a bad entry is added as a
        /// null or zero element.
        /// </summary>
        private TSomething ReadXmlOne<TSomething>(string tag, XmlReader reader)
        {
            reader.MoveToContent();
            var typeName = reader.GetAttribute("type");
            if (string.IsNullOrEmpty(typeName))
            {
                typeName = typeof(TSomething).AssemblyQualifiedName;
            }

            Type t = null;
            if (typeName != null)
            {
                // only the declared type is read, the document does not choose another one
                t = string.Equals(typeName, typeof(TSomething).AssemblyQualifiedName, StringComparison.OrdinalIgnoreCase) ? typeof(TSomething) : null;
            }

            // IsAssignableFrom(null) is false, so every mismatched type name lands here.
            if (!typeof(TSomething).IsAssignableFrom(t))
            {
                var e =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Unable to assign {0} from {1}",
                        typeof(TSomething),
                        typeName);
                throw new InvalidOperationException(e);
            }

            var result = default(TSomething);
            reader.ReadStartElement(tag);

            if (t != null)
            {
                var serializer = new SafeXmlSerializer(t);
                try
                {
                    result = (TSomething)serializer.Deserialize(reader);
                }
                catch (Exception)
                {
                    result = default(TSomething);
                }

                reader.ReadEndElement();
            }

            return result;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // An empty wrapper such as <Dictionary/> has no end tag, so after stepping past it
            // there is nothing more to read.
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
            {
                return;
            }

            reader.MoveToContent();
            // Each pass consumes exactly one item element; MoveToContent skips whitespace so the
            // test sees the next item or the closing tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                var value = this.ReadXmlOne<T>("value", reader);
                this.Add(value);

                reader.ReadEndElement();
                reader.MoveToContent();
            }

            reader.ReadEndElement();
        }

        private static void WriteXmlOne<TSomething>(string tag, TSomething obj, XmlWriter writer)
        {
            // A null entry has no runtime type, so it is written with the declared type's
            // serializer.
            var type = obj == null ? typeof(TSomething) : obj.GetType();
            var serializer = new SafeXmlSerializer(type);
            writer.WriteStartElement(tag);
            if (typeof(TSomething) != type)
            {
                writer.WriteAttributeString("type", type.AssemblyQualifiedName);
            }

            serializer.Serialize(writer, obj);
            writer.WriteEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Only the items are written; the surrounding element is opened and closed by the
            // caller, as IXmlSerializable requires.
            foreach (var item in this)
            {
                writer.WriteStartElement("item");
                WriteXmlOne("value", item, writer);
                writer.WriteEndElement();
            }
        }
    }
}
