using System;
using System.ServiceModel;
using System.Xml;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.Common;


namespace MELTARO.DALDEVEX.CloudClient
{
    /// <summary>
    /// Calls the cloud services (IHeartbeat, ITransmit, IAdvancedServices) over WCF at the cloud address.
    /// Every failure reaches the caller as an exception.
    /// </summary>
    public class CloudService : ICloudService, IDisposable
    {
        public const string HeartbeatPath = "Heartbeat";
        public const string TransmitPath = "Transmit";
        public const string AdvancedServicesPath = "AdvancedServices";

        public CloudService(CommonConfiguration config)
            : this(config.CloudAddress)
        {
        }

        /// <param name="cloudAddress">base address of the cloud services, e.g. http://127.0.0.1:5619/</param>
        public CloudService(string cloudAddress)
        {
            var baseAddress = new Uri(cloudAddress.EndsWith("/") ? cloudAddress : cloudAddress + "/");
            var binding = CreateBinding();
            _heartbeat = new ChannelFactory<IHeartbeat>(binding, new EndpointAddress(new Uri(baseAddress, HeartbeatPath)));
            _transmit = new ChannelFactory<ITransmit>(binding, new EndpointAddress(new Uri(baseAddress, TransmitPath)));
            _advancedServices = new ChannelFactory<IAdvancedServices>(binding, new EndpointAddress(new Uri(baseAddress, AdvancedServicesPath)));
        }

        /// <summary>
        /// The binding of the cloud services; messages carry update packages and register data, so no size limits.
        /// </summary>
        public static BasicHttpBinding CreateBinding()
        {
            return new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            };
        }

        public string Heartbeat(string normalizedParameters, string registerNumber)
        {
            return Call(_heartbeat, c => c.Heartbeat(normalizedParameters, registerNumber));
        }

        public byte[] DaldevexUpdate(string requiredVersion)
        {
            return Call(_heartbeat, c => c.DaldevexUpdate(requiredVersion));
        }

        public DaldevexConfigResponse DaldevexConfig(DaldevexConfigRequest parameters)
        {
            return Call(_heartbeat, c => c.DaldevexConfig(parameters));
        }

        [Obsolete]
        public void T(string r, byte[] b, byte[] d, string p, string e, byte[] s)
        {
            Call(_transmit, c => { c.T(r, b, d, p, e, s); return true; });
        }

        public void T2(string r, byte[] b, byte[] d, string p, string e)
        {
            Call(_transmit, c => { c.T2(r, b, d, p, e); return true; });
        }

        public string PK(string xid)
        {
            return Call(_advancedServices, c => c.PK(xid));
        }

        public ActiveKeyResponse AK()
        {
            return Call(_advancedServices, c => c.AK());
        }

        private static TResult Call<TChannel, TResult>(ChannelFactory<TChannel> factory, Func<TChannel, TResult> operation)
        {
            TChannel channel = factory.CreateChannel();
            var communication = (ICommunicationObject)channel;
            try
            {
                TResult result = operation(channel);
                communication.Close();
                return result;
            }
            catch (Exception)
            {
                communication.Abort();
                throw;
            }
        }

        public void Dispose()
        {
            _heartbeat.Abort();
            _transmit.Abort();
            _advancedServices.Abort();
        }

        private readonly ChannelFactory<IHeartbeat> _heartbeat;
        private readonly ChannelFactory<ITransmit> _transmit;
        private readonly ChannelFactory<IAdvancedServices> _advancedServices;
    }
}
