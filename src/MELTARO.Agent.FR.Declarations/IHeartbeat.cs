/*
 * Declares a WCF contract for heartbeat calls. It takes normalized parameters and a register
 * number, and adds a byte-returning version request and a configuration request and response.
 */
using System.ServiceModel;

namespace MELTARO.Agent.FR.Declarations
{
    [ServiceContract]
    public interface IHeartbeat
    {
        [OperationContract]
        string Heartbeat(string normalizedParameters, string registerNumber);

        [OperationContract]
        byte[] DaldevexUpdate(string requiredVersion);

        [OperationContract]
        DaldevexConfigResponse DaldevexConfig(DaldevexConfigRequest parameters);
    }
}
