// Stand-in for the maker's cloud (the services behind MELTARO.Agent.FR.Declarations' IHeartbeat, ITransmit and
// IAdvancedServices), which cannot be had. It registers registers, answers heartbeats, offers one update package,
// keeps what registers transmit and hands out the public keys of sharing IDs from a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.Cloud
{
    /// <summary>
    /// The cloud's services. One instance serves all calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CloudStandIn : IHeartbeat, ITransmit, IAdvancedServices
    {
        /// <summary>A transmission kept by the cloud (the arguments of ITransmit.T2).</summary>
        public class Transmission
        {
            public string RegisterNumber;
            public GenericTransmitData Data;
        }

        public string CiPattern = @"^.*$";
        public string TnPattern = @"^.*$";
        public int MaxDaysBack = 3;

        /// <summary>Folder with the public keys of sharing IDs, one file &lt;XID&gt;.pem each.</summary>
        public string KeyFolder;

        /// <summary>What registers transmitted, in the order received.</summary>
        public readonly List<Transmission> Transmissions = new List<Transmission>();

        public CloudStandIn()
        {
            _cloudCertificate = CertificateManager.CreateCompanyCertificate(null, "DALDEVEX Cloud", null,
                DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(10), null, false,
                CertificateManager.SupportedKeyLength.TwoThousand, null);
        }

        /// <summary>
        /// Offers an update package: announced in heartbeats of registers with another version, returned by DaldevexUpdate.
        /// </summary>
        public void SetUpdatePackage(string version, byte[] package)
        {
            _packageVersion = version;
            _package = package;
            using (var sha = SHA256.Create())
            {
                _packageHash = string.Concat(sha.ComputeHash(package).Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// Hosts the services under http://127.0.0.1:&lt;port&gt;/ (paths as CloudService uses them), one host per
        /// contract: Mono's ServiceHost dispatches only the first of several endpoint paths.
        /// </summary>
        public IDisposable Open(int port)
        {
            var hosts = new Hosts
            {
                Open<IHeartbeat>(port, CloudService.HeartbeatPath),
                Open<ITransmit>(port, CloudService.TransmitPath),
                Open<IAdvancedServices>(port, CloudService.AdvancedServicesPath)
            };
            return hosts;
        }

        /// <summary>Mono keeps its HTTP listeners in a table that is not thread-safe: hosts open and close one at a time.</summary>
        private static readonly object HostsMutex = new object();

        private ServiceHost Open<TContract>(int port, string path)
        {
            var host = new ServiceHost(this, new Uri(string.Format("http://127.0.0.1:{0}/{1}", port, path)));
            host.AddServiceEndpoint(typeof(TContract), CloudService.CreateBinding(), string.Empty);
            lock (HostsMutex)
                host.Open();
            return host;
        }

        private class Hosts : List<ServiceHost>, IDisposable
        {
            public void Dispose()
            {
                lock (HostsMutex)
                    ForEach(h => h.Close());
            }
        }

        public string Heartbeat(string normalizedParameters, string registerNumber)
        {
            HeartbeatData data = HeartbeatData.DeNormalize(normalizedParameters);
            var response = new HeartbeatResponseData { CurrentSystemTime = DateTimeOffset.Now };
            if (_package != null && data.PackageVersion != _packageVersion)
            {
                response.PackageVersion = _packageVersion;
                response.PackageHash = _packageHash;
                response.PackageSize = _package.Length;
                response.UpdateHoldUntil = response.CurrentSystemTime;
                response.PackageState = 1;
            }
            Console.WriteLine("{0:o} HEARTBEAT RN={1} SV={2} Q={3}", response.CurrentSystemTime, registerNumber, data.PackageVersion, data.QueueLength);
            return response.Normalize(data.SupportedResponseVersion ?? HeartbeatResponseData.DefaultDataVersion);
        }

        public byte[] DaldevexUpdate(string requiredVersion)
        {
            return requiredVersion == _packageVersion ? _package : null;
        }

        /// <summary>
        /// Registers the register of an activation number "&lt;register number&gt;-&lt;6 digits&gt;": returns its
        /// static header (regmain.xml, signed by the cloud) with a company certificate made for it, and the cloud certificate.
        /// </summary>
        public DaldevexConfigResponse DaldevexConfig(DaldevexConfigRequest parameters)
        {
            string ran = parameters.RequestSecret ?? string.Empty;
            int dash = ran.LastIndexOf('-');
            string registerNumber = dash > 0 ? ran.Substring(0, dash) : null;
            string secret = ran.Substring(dash + 1);
            if (!FiscalNumber.IsValidRegisterNumber(registerNumber) || secret.Length != 6 || !secret.All(char.IsDigit))
            {
                throw new FaultException("invalid activation number " + ran);
            }

            X509Certificate2 company = CertificateManager.CreateCompanyCertificate(_cloudCertificate, registerNumber, null,
                DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(10), null, false,
                CertificateManager.SupportedKeyLength.TwoThousand, null);
            var header = new StaticFileHeaderV7
            {
                RegisterNumber = registerNumber,
                RegisterInit = DateTimeOffset.Now,
                CiPattern = CiPattern,
                TnPattern = TnPattern,
                MaxDaysBack = MaxDaysBack,
                CommCertificateThumbprint = _cloudCertificate.Thumbprint,
                CompanyPublicCertificate = company.Export(X509ContentType.Cert)
            };

            var xml = new MemoryStream();
            new XmlSerializer(typeof(StaticFileHeaderV7)).Serialize(xml, header);
            var document = new XmlDocument { XmlResolver = null };
            xml.Position = 0;
            document.Load(xml);
            XmlDocument signed = XmlSigner.SignWithCertificate(document, _cloudCertificate);
            Console.WriteLine("{0:o} CONFIG RN={1}", DateTimeOffset.Now, registerNumber);
            return new DaldevexConfigResponse
            {
                RegMain = Encoding.UTF8.GetBytes(signed.OuterXml),
                RegCert = _cloudCertificate.Export(X509ContentType.Cert)
            };
        }

        [Obsolete]
        public void T(string r, byte[] b, byte[] d, string p, string e, byte[] s)
        {
            T2(r, b, d, p, e);
        }

        public void T2(string r, byte[] b, byte[] d, string p, string e)
        {
            lock (Transmissions)
            {
                Transmissions.Add(new Transmission
                {
                    RegisterNumber = r,
                    Data = new GenericTransmitData { EncryptedBinaryContent = b, EncryptedDataContent = d, EncodedPublicData = p, EncodedSpecialParameterData = e }
                });
            }
            Console.WriteLine("{0:o} T2 RN={1} {2} {3}", DateTimeOffset.Now, r, p, e);
        }

        /// <summary>
        /// Returns the public key of a sharing ID (the base64 text of its PEM file without header lines), null if unknown.
        /// </summary>
        public string PK(string xid)
        {
            string file = KeyFolder == null || xid.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? null : Path.Combine(KeyFolder, xid + ".pem");
            if (file == null || !File.Exists(file))
            {
                return null;
            }
            return string.Concat(File.ReadAllLines(file).Where(l => !l.StartsWith("-----")).Select(l => l.Trim()));
        }

        /// <summary>
        /// Returns the cloud's active key: the public key of its certificate.
        /// </summary>
        public ActiveKeyResponse AK()
        {
            return new ActiveKeyResponse
            {
                Keys = new List<EncryptionKey>
                {
                    new EncryptionKey { KeyName = _cloudCertificate.Thumbprint, EncryptionMethod = RsaEncryptionMethod, KeyBits = _cloudCertificate.GetPublicKey() }
                }
            };
        }

        /// <summary>EncryptionKey.EncryptionMethod of an RSA public key.</summary>
        private const int RsaEncryptionMethod = 1;

        private readonly X509Certificate2 _cloudCertificate;
        private string _packageVersion;
        private byte[] _package;
        private string _packageHash;
    }
}
