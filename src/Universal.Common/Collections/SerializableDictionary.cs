/*
 * Lets a dictionary go to and from XML as a series of item elements, each holding a key element
 * and a value element. WriteXml walks the entries and uses WriteXmlOne to serialize each part with
 * SafeXmlSerializer. It adds a type attribute when the runtime type differs from the declared one,
 * and marks default values instead of writing them. ReadXml loops over the item elements and calls
 * ReadXmlOne for the key and then the value, in the same order WriteXml writes them, before adding
 * the pair.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Universal.Common.Serialization;

namespace Universal.Common.Collections {
    [Serializable, XmlRoot("Dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable {
        public SerializableDictionary() { }
        /// <summary>
        /// A null source leaves the dictionary empty; otherwise each entry is copied through Add.
        /// </summary>
        public SerializableDictionary(IDictionary<TKey, TValue> cloned) : this() {
            if (cloned != null) {
                foreach (var kvp in cloned) {
                    Add(kvp.Key, kvp.Value);
                }
            }
        }
        public SerializableDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
        /// <summary>
        /// Lets binary serialization rebuild the dictionary through the base class.
        /// </summary>
        protected SerializableDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Expects the reader to be positioned on the element named by tag. A missing type
        /// attribute falls back to T's own name.
        /// </summary>
        private T ReadXmlOne<T>(string tag, XmlReader reader) {
            reader.MoveToContent();
            var assemblyQualifiedName = reader.GetAttribute("type");

            if (string.IsNullOrEmpty(assemblyQualifiedName)) {
                assemblyQualifiedName = typeof(T).AssemblyQualifiedName;
            }

            var isDefaultValue = false;
            var defaultValue = reader.GetAttribute("default");

            // Only the exact text "true" marks a default value. Any other text leaves
            // isDefaultValue false.
            if (!string.IsNullOrWhiteSpace(defaultValue)) {
                isDefaultValue = defaultValue == "true";
            }

            Type type = null;

            if (assemblyQualifiedName != null) {
                // only the declared type is read, the document does not choose another one
                type = string.Equals(assemblyQualifiedName, typeof(T).AssemblyQualifiedName, StringComparison.OrdinalIgnoreCase) ? typeof(T) : null;
            }

            // IsAssignableFrom(null) is false, so a type attribute naming anything other than T
            // throws. For example, type="System.String, ..." on a value whose TValue is object
            // throws here.
            if (!typeof(T).IsAssignableFrom(type)) {
                var errorMessage = string.Format("Unable to assign {0} from {1}", typeof(T), assemblyQualifiedName);
                throw new InvalidOperationException(errorMessage);
            }

            var value = default(T);
            // Captured before ReadStartElement consumes the start tag, because an empty element
            // such as <value default="true"/> has no end tag left to read.
            var wasEmpty = reader.IsEmptyElement;

            reader.ReadStartElement(tag);

            if (type != null) {
                if (!isDefaultValue) {
                    var valueSerializer = new SafeXmlSerializer(type);

                    // Any deserialization failure is swallowed and yields default(T) rather than
                    // stopping the read.
                    try {
                        value = (T)valueSerializer.Deserialize(reader);
                    } catch (Exception) {
                        value = default(T);
                    }
                } else {
                    value = default(T);
                }

                if (!wasEmpty) {
                    reader.ReadEndElement();
                }
            }

            return value;
        }
        public void ReadXml(XmlReader reader) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }

            var wasEmpty = reader.IsEmptyElement;

            // Moves past the root start tag. An empty root holds no items, so there is nothing
            // more to consume.
            reader.Read();

            if (wasEmpty) {
                return;
            }

            reader.MoveToContent();

            // Stops at the root's end tag, or at end of file if the document is cut short.
            while (reader.NodeType != XmlNodeType.EndElement && reader.ReadState != ReadState.EndOfFile) {
                reader.ReadStartElement("item");

                var key = ReadXmlOne<TKey>("key", reader);
                var value = ReadXmlOne<TValue>("value", reader);

                // Add throws on a key already present.
                Add(key, value);

                reader.ReadEndElement();
                reader.MoveToContent();
            }

            // Consumes the root end tag so the caller's reader continues after the dictionary.
            if (reader.NodeType == XmlNodeType.EndElement) {
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// checkForDefaultValue is set only for values, so keys are always serialized in full.
        /// </summary>
        private void WriteXmlOne<T>(string tag, T obj, XmlWriter writer, bool checkForDefaultValue = false) {
            writer.WriteStartElement(tag);

            if (checkForDefaultValue) {
                // A value equal to default(T), such as 0 for int or null for a reference type,
                // becomes an empty element marked default="true". This also avoids calling GetType
                // on null.
                if (object.Equals(obj, default(T))) {
                    writer.WriteAttributeString("default", "true");
                } else {
                    var type = obj.GetType();
                    var valueSerializer = new SafeXmlSerializer(type);

                    // The type attribute is written only when the runtime type differs from T.
                    if (typeof(T) != type && type.AssemblyQualifiedName != null) {
                        writer.WriteAttributeString("type", type.AssemblyQualifiedName);
                    }

                    valueSerializer.Serialize(writer, obj);
                }
            } else {
                var type = obj.GetType();
                var valueSerializer = new SafeXmlSerializer(type);

                if (typeof(T) != type && type.AssemblyQualifiedName != null) {
                    writer.WriteAttributeString("type", type.AssemblyQualifiedName);
                }

                valueSerializer.Serialize(writer, obj);
            }

            writer.WriteEndElement();
        }
        public void WriteXml(XmlWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }

            // The enclosing root element is written by the caller, so only the item children are
            // written here.
            foreach (var kvp in this) {
                writer.WriteStartElement("item");
                WriteXmlOne("key", kvp.Key, writer);
                WriteXmlOne("value", kvp.Value, writer, true);
                writer.WriteEndElement();
            }
        }
    }
}
