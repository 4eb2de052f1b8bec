using System;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace Universal.Common.Serialization
{
    public class SafeXmlSerializer : XmlSerializer
    {
        public SafeXmlSerializer( Type type )
            : base( type )
        {
        }

        public SafeXmlSerializer( Type type, string ns )
            : base( type, ns )
        {
        }

        /// <summary>
        /// Only the two-argument Serialize reads this; the overload that takes settings ignores it.
        /// </summary>
        public bool IndentOutput
        { get; set; }

        // Summary:
        //     Serializes the specified System.Object to a System.IO.Stream. To specify
        //     the namespaces which should be used for serialization, use the overload that
        //     accepts the System.Xml.Serialization.XmlSerializerNamespaces as a parameter.
        //
        // Parameters:
        //   stream:
        //     The System.IO.Stream used to write the XML document.
        //
        //   o:
        //     The System.Object to serialize.
        //
        // Exceptions:
        //   System.InvalidOperationException:
        //     An error occurred during serialization. The original exception is available
        //     using the System.Exception.InnerException property.
        public void Serialize( Stream stream, object o )
        {
            // Entitize writes newline characters as character references, so a normalizing reader
            // gets them back unchanged instead of folding line breaks to a single line feed.
            XmlWriterSettings settings = new XmlWriterSettings {
                NewLineHandling = System.Xml.NewLineHandling.Entitize,
                Indent = this.IndentOutput
            };

            this.Serialize( stream, o, settings );
        }

        // Summary:
        //     Serializes the specified System.Object to a System.IO.Stream using the
        //     specified System.Xml.XmlWriterSettings.
        //
        // Parameters:
        //   stream:
        //     The System.IO.Stream used to write the XML document.
        //
        //   o:
        //     The System.Object to serialize.
        //
        //   settings:
        //     The settings for the System.Xml.XmlWriter.
        //
        // Exceptions:
        //   System.InvalidOperationException:
        //     An error occurred during serialization. The original exception is available
        //     using the System.Exception.InnerException property.
        public void Serialize( Stream stream, object o, XmlWriterSettings settings )
        {
            // Disposing the writer flushes its buffered output into the stream. Whether the stream
            // itself is closed follows settings.CloseOutput.
            using( var writer = XmlWriter.Create( stream, settings ) )
            {
                base.Serialize( writer, o );
            }
        }
    }
}
