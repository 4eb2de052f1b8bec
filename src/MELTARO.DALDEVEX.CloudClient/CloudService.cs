using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.Common;


namespace MELTARO.DALDEVEX.CloudClient
{
    /// <summary>
    /// Calls the cloud services (IHeartbeat, ITransmit, IAdvancedServices) over WCF at the cloud address.
    /// Every failure reaches the caller as an exception.
    /// </summary>
    public class CloudService : ICloudService
    {
        /// <summary>
        /// Relative paths joined to the base address in the constructor.
        /// </summary>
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
            _heartbeat = new EndpointAddress(new Uri(baseAddress, HeartbeatPath));
            _transmit = new EndpointAddress(new Uri(baseAddress, TransmitPath));
            _advancedServices = new EndpointAddress(new Uri(baseAddress, AdvancedServicesPath));
        }

        /// <summary>
        /// The binding of the cloud services; messages carry update packages and register data, so no size limits.
        /// Each call takes a new connection: a kept-alive one may be closed by the server just as the next call goes out.
        /// </summary>
        public static Binding CreateBinding()
        {
            // The BasicHttpBinding is wrapped in a CustomBinding so its HTTP transport element can
            // be reached and changed.
            var binding = new CustomBinding(new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            });
            // Find returns the transport element taken from the BasicHttpBinding; turning off
            // keep-alive here affects only this binding.
            binding.Elements.Find<HttpTransportBindingElement>().KeepAliveEnabled = false;
            return binding;
        }

        public string Heartbeat(string normalizedParameters, string registerNumber)
        {
            return Call<IHeartbeat, string>(_heartbeat, c => c.Heartbeat(normalizedParameters, registerNumber));
        }

        public byte[] DaldevexUpdate(string requiredVersion)
        {
            return Call<IHeartbeat, byte[]>(_heartbeat, c => c.DaldevexUpdate(requiredVersion));
        }

        public DaldevexConfigResponse DaldevexConfig(DaldevexConfigRequest parameters)
        {
            return Call<IHeartbeat, DaldevexConfigResponse>(_heartbeat, c => c.DaldevexConfig(parameters));
        }

        [Obsolete]
        public void T(string r, byte[] b, byte[] d, string p, string e, byte[] s)
        {
            // Call needs a result type, so the void operation returns a dummy true.
            Call<ITransmit, bool>(_transmit, c => { c.T(r, b, d, p, e, s); return true; });
        }

        public void T2(string r, byte[] b, byte[] d, string p, string e)
        {
            Call<ITransmit, bool>(_transmit, c => { c.T2(r, b, d, p, e); return true; });
        }

        public string PK(string xid)
        {
            return Call<IAdvancedServices, string>(_advancedServices, c => c.PK(xid));
        }

        public ActiveKeyResponse AK()
        {
            return Call<IAdvancedServices, ActiveKeyResponse>(_advancedServices, c => c.AK());
        }

        /// <summary>
        /// Calls one operation on a new channel factory (a failed call leaves its factory unusable).
        /// </summary>
        private TResult Call<TChannel, TResult>(EndpointAddress address, Func<TChannel, TResult> operation)
        {
            var factory = new ChannelFactory<TChannel>(_binding, address);
            try
            {
                // The channel is not closed by itself; closing the factory closes the channels it
                // created.
                TResult result = operation(factory.CreateChannel());
                factory.Close();
                return result;
            }
            catch (Exception)
            {
                // Abort rather than Close, because Close on a faulted factory would throw and hide
                // the original exception; the bare throw keeps its stack trace.
                factory.Abort();
                throw;
            }
        }

        /// <summary>
        /// One binding is shared by all calls of this instance; the field initializer runs before
        /// the constructor body.
        /// </summary>
        private readonly Binding _binding = CreateBinding();
        private readonly EndpointAddress _heartbeat;
        private readonly EndpointAddress _transmit;
        private readonly EndpointAddress _advancedServices;
    }
}
