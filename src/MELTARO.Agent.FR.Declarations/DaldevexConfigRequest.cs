/*
 * A data contract with two serialized string members, RequestSecret and RegisterNumber, which are
 * sent together as one request.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MELTARO.Agent.FR.Declarations
{
	[System.Runtime.Serialization.DataContract]
	public class DaldevexConfigRequest
	{
		[System.Runtime.Serialization.DataMember]
		public string RequestSecret;
		[System.Runtime.Serialization.DataMember]
		public string RegisterNumber;
	}
}
