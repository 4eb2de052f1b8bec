/*
 * Declares a WCF service contract with two void operations, the first of them marked Obsolete.
 */
using System;
using System.ServiceModel;

namespace MELTARO.Agent.FR.Declarations
{
	[ServiceContract]
	public interface ITransmit
	{
		/// <summary>
		/// Because Obsolete has no error flag here, calls still compile with a warning, and the
		/// operation stays in the contract.
		/// </summary>
		[Obsolete]
	    [OperationContract]
		void T(string r, byte[] b, byte[] d, string p, string e, byte[] s);

		[OperationContract]
		void T2(string r, byte[] b, byte[] d, string p, string e);
	}
}
