/*
 * Holds a StaticFileHeaderV7 and converts it to and from XML bytes through Data. Setting Data
 * replaces the header, and there is no change notification. The certificate and register number
 * are read straight from the current header.
 */
using System.IO;
using System.Xml.Serialization;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;
using MELTARO.DALDEVEX.FileLayer.V7;

namespace MELTARO.DALDEVEX.Register.Helpers
{
    /// <summary>
    /// Static file header of the register store: the XML of a <see cref="StaticFileHeaderV7"/> (the regmain data).
    /// </summary>
    internal class StaticHeaderManager : IStaticFileHeader
    {
        /// <summary>
        /// Static, so the XmlSerializer for this type is built once and shared rather than rebuilt
        /// on each Data access.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(StaticFileHeaderV7));

        public StaticHeaderManager(StaticFileHeaderV7 header)
        {
            Header = header;
        }

        public StaticFileHeaderV7 Header { get; private set; }

        public bool IsInitialized
        {
            get { return Header != null; }
        }

        public byte[] Data
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    Serializer.Serialize(ms, Header);
                    return ms.ToArray();
                }
            }
            set
            {
                Header = (StaticFileHeaderV7)Serializer.Deserialize(new MemoryStream(value));
            }
        }

        public byte[] CompanyPublicCertificate
        {
            // Throws NullReferenceException when Header is null, that is when IsInitialized is
            // false. The same holds for RegisterNumber.
            get { return Header.CompanyPublicCertificate; }
        }

        public string RegisterNumber
        {
            get { return Header.RegisterNumber; }
        }
    }
}
