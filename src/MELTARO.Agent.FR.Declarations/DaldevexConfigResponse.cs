/*
 * A data contract whose two serialized members, RegMain and RegCert, each hold a raw byte array.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MELTARO.Agent.FR.Declarations
{
	[System.Runtime.Serialization.DataContract]
	public class DaldevexConfigResponse
	{
		[System.Runtime.Serialization.DataMemberAttribute]
		public byte[] RegMain;
		[System.Runtime.Serialization.DataMemberAttribute]
		public byte[] RegCert;
	}
}
