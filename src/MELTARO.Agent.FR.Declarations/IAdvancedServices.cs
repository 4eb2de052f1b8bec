/*
 * Declares a WCF service contract with two operations returning a string and an ActiveKeyResponse.
 */
using System.ServiceModel;

namespace MELTARO.Agent.FR.Declarations
{
	[ServiceContract]
	public interface IAdvancedServices
	{
	    [OperationContract]
		string PK(string xid);

        [OperationContract]
		ActiveKeyResponse AK();
	}
}
