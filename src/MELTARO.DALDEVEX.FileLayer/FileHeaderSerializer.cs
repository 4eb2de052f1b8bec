/*
 * Converts two kinds of file header to and from XML through SafeXmlSerializer: a static one of
 * type TStatic and a dynamic one of type TDynamic. Writing uses one shared set of
 * XmlWriterSettings. Reading copies at most a fixed number of bytes from the caller's stream into
 * a memory buffer and deserializes that buffer. The static serializer is built in the constructor.
 * The dynamic one is created on first use under a lock and then reused by both the dynamic read
 * path and the dynamic write path.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MELTARO.DALDEVEX.FileLayer.V6;
using Universal.Common.Serialization;

namespace MELTARO.DALDEVEX.FileLayer {
    public class FileHeaderSerializer<TStatic, TDynamic> {
        private readonly int _maxStaticHeaderLength;
        private readonly int _maxDynamicHeaderLength;
        private readonly SafeXmlSerializer _staticSerializer;
        private SafeXmlSerializer _dynamicSerializer;
        private readonly XmlWriterSettings _serializerSettings;
        private readonly object _mutex = new object();

        public FileHeaderSerializer(int maxStaticHeaderLength, int maxDynamicHeaderLength) {
            _maxStaticHeaderLength = maxStaticHeaderLength;
            _maxDynamicHeaderLength = maxDynamicHeaderLength;
            // No XML declaration, newlines written as character entities, UTF-8 output, and
            // CloseOutput false so the caller's stream stays open after a header is written.
            _serializerSettings = new XmlWriterSettings {
                OmitXmlDeclaration = true,
                NewLineHandling = NewLineHandling.Entitize,
                CloseOutput = false,
                Encoding = Encoding.UTF8
            };
            _staticSerializer = new SafeXmlSerializer(typeof(TStatic));
        }

        public TStatic DeserializeStatic(Stream fs) {
            if (fs == null) {
                throw new ArgumentNullException("fs");
            }

            var ms = new MemoryStream();
            var buffer = new byte[_maxStaticHeaderLength];
            // A single Read call of up to the limit; only the bytes it actually returns are
            // copied, so the serializer never sees more than _maxStaticHeaderLength bytes.
            int bytesStaticHeader = fs.Read(buffer, 0, buffer.Length);
            ms.Write(buffer, 0, bytesStaticHeader);
            ms.Position = 0;
            // ...read up to the upper limit...

            return (TStatic)_staticSerializer.Deserialize(ms); //...and deserialize it back.
        }


        public TDynamic DeserializeDynamic(Stream fs) {
            if (fs == null) {
                throw new ArgumentNullException("fs");
            }

            var ms = new MemoryStream();
            var buffer = new byte[_maxDynamicHeaderLength];
            int bytesDynamicHeader = fs.Read(buffer, 0, buffer.Length);
            ms.Write(buffer, 0, bytesDynamicHeader);
            ms.Position = 0;
            // The null check sits inside the lock so concurrent first calls create exactly one
            // serializer instance, which the Serialize overload for TDynamic shares.
            lock (_mutex) {
                if (_dynamicSerializer == null) {
                    _dynamicSerializer = new SafeXmlSerializer(typeof(TDynamic));
                }
            }
            return (TDynamic)_dynamicSerializer.Deserialize(ms); //...and deserialize it back.
        }

        public void Serialize(Stream ms, TStatic header) {
            _staticSerializer.Serialize(ms, header, _serializerSettings);
        }

        public void Serialize(Stream ms, TDynamic header) {
            lock (_mutex) {
                if (_dynamicSerializer == null) {
                    _dynamicSerializer = new SafeXmlSerializer(typeof(TDynamic));
                }
            }
            _dynamicSerializer.Serialize(ms, header, _serializerSettings);
        }



    }
}
