using MELTARO.Agent.FR.Declarations;


namespace MELTARO.DALDEVEX.CloudClient
{
    /// <summary>
    /// The register's way to the cloud: heartbeat, update, registration, transmission and key services.
    /// </summary>
    public interface ICloudService : IHeartbeat, ITransmit, IAdvancedServices
    {
    }
}
