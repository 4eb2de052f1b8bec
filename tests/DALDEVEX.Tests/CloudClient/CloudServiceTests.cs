using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.Cloud;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Common;
using Universal.Crypto;
using Xunit;

namespace DALDEVEX.Tests.CloudClient
{
    /// <summary>
    /// One cloud stand-in on a free loopback port, with a key folder and an update package.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        public readonly CloudStandIn Cloud = new CloudStandIn();
        public readonly string KeyFolder = Path.Combine(Path.GetTempPath(), "daldevex-cloud-" + Guid.NewGuid().ToString("N"));
        public readonly byte[] Package = Encoding.ASCII.GetBytes("update package R9.1");
        public readonly string Address;
        private readonly IDisposable _host;

        public CloudFixture()
        {
            Directory.CreateDirectory(KeyFolder);
            File.WriteAllText(Path.Combine(KeyFolder, "XID1.pem"), "-----BEGIN PUBLIC KEY-----\nMFwwDQYJ\nKoZIhvcN\n-----END PUBLIC KEY-----\n");
            Cloud.KeyFolder = KeyFolder;
            Cloud.SetUpdatePackage("R9.1", Package);
            int port = Network.FindFreeDynamicPort(IPAddress.Loopback, new Random().Next(49152, 65535));
            _host = Cloud.Open(port);
            Address = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            _host.Dispose();
            Directory.Delete(KeyFolder, true);
        }
    }

    public class CloudServiceTests : IClassFixture<CloudFixture>
    {
        private readonly CloudFixture _fixture;

        public CloudServiceTests(CloudFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void DaldevexConfig_returns_signed_regmain_of_the_activated_register()
        {
            var cloud = new CloudService(_fixture.Address);
            DaldevexConfigResponse response = cloud.DaldevexConfig(new DaldevexConfigRequest { RequestSecret = "12345678901-123456", RegisterNumber = "12345678901" });

            var header = (StaticFileHeaderV7)new XmlSerializer(typeof(StaticFileHeaderV7)).Deserialize(new MemoryStream(response.RegMain));
            var cloudCertificate = new X509Certificate2(response.RegCert);
            var company = new X509Certificate2(header.CompanyPublicCertificate);
            Assert.Equal("12345678901", header.RegisterNumber);
            Assert.Equal(_fixture.Cloud.CiPattern, header.CiPattern);
            Assert.Equal(_fixture.Cloud.MaxDaysBack, header.MaxDaysBack);
            Assert.Equal(cloudCertificate.Thumbprint, header.CommCertificateThumbprint);
            Assert.Contains("CN=12345678901", company.Subject);
            Assert.Equal(cloudCertificate.Subject, company.Issuer);

            var document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(response.RegMain));
            Assert.True(XmlSigner.VerifySignature(document, cloudCertificate));

            // malformed activation numbers are refused
            Assert.Throws<FaultException>(() => cloud.DaldevexConfig(new DaldevexConfigRequest { RequestSecret = "12345678901-12345" }));
            Assert.Throws<FaultException>(() => cloud.DaldevexConfig(new DaldevexConfigRequest { RequestSecret = "1234-123456" }));
        }

        [Fact]
        public void Heartbeat_announces_the_update_which_DaldevexUpdate_returns()
        {
            var cloud = new CloudService(_fixture.Address);
            var data = new HeartbeatData { CurrentSystemTime = DateTimeOffset.Now, PackageVersion = "R9.0", SupportedResponseVersion = "5" };
            var response = HeartbeatResponseData.DeNormalize(cloud.Heartbeat(data.Normalize(HeartbeatData.DefaultDataVersion), "12345678901"));

            Assert.InRange(response.CurrentSystemTime, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now.AddMinutes(1));
            Assert.Equal("R9.1", response.PackageVersion);
            Assert.Equal(_fixture.Package.Length, response.PackageSize);
            Assert.Equal(64, response.PackageHash.Length);
            Assert.Equal(_fixture.Package, cloud.DaldevexUpdate(response.PackageVersion));

            // a register already on the package's version gets no announcement
            data.PackageVersion = "R9.1";
            response = HeartbeatResponseData.DeNormalize(cloud.Heartbeat(data.Normalize(HeartbeatData.DefaultDataVersion), "12345678901"));
            Assert.True(string.IsNullOrEmpty(response.PackageVersion));
        }

        [Fact]
        public void T2_is_kept_by_the_cloud()
        {
            var cloud = new CloudService(_fixture.Address);
            var data = new GenericTransmitData { EncodedPublicData = "T=1.00 CI=K1", EncodedSpecialParameterData = "{\"^IID\":\"AB12\"}", EncryptedBinaryContent = new byte[] { 1, 2 }, EncryptedDataContent = new byte[] { 3 } };
            cloud.T2("12345678902", data.EncryptedBinaryContent, data.EncryptedDataContent, data.EncodedPublicData, data.EncodedSpecialParameterData);

            CloudStandIn.Transmission kept;
            lock (_fixture.Cloud.Transmissions)
            {
                kept = _fixture.Cloud.Transmissions.Single(t => t.RegisterNumber == "12345678902");
            }
            Assert.Equal(data.EncodedPublicData, kept.Data.EncodedPublicData);
            Assert.Equal(data.EncodedSpecialParameterData, kept.Data.EncodedSpecialParameterData);
            Assert.Equal(data.EncryptedBinaryContent, kept.Data.EncryptedBinaryContent);
            Assert.Equal(data.EncryptedDataContent, kept.Data.EncryptedDataContent);
        }

        [Fact]
        public void PK_of_known_and_unknown_sharing_ids_and_AK()
        {
            var cloud = new CloudService(_fixture.Address);
            Assert.Equal("MFwwDQYJKoZIhvcN", cloud.PK("XID1"));
            Assert.Null(cloud.PK("XID2"));
            EncryptionKey key = cloud.AK().Keys.Single();
            Assert.Equal(CloudStandIn.RsaEncryptionMethod, key.EncryptionMethod);
            Assert.NotEmpty(key.KeyBits);
        }

        [Fact]
        public void Unreachable_cloud_throws()
        {
            int port = Network.FindFreeDynamicPort(IPAddress.Loopback, new Random().Next(49152, 65535));
            var cloud = new CloudService("http://127.0.0.1:" + port);
            Assert.Throws<EndpointNotFoundException>(() => cloud.PK("XID1"));
        }
    }
}
