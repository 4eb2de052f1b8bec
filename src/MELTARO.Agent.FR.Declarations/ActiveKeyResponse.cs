/*
 * A data contract that carries a list of EncryptionKey entries as its one member.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MELTARO.Agent.FR.Declarations
{
	[System.Runtime.Serialization.DataContract]
	public class ActiveKeyResponse
	{
		[System.Runtime.Serialization.DataMember]
		public List<EncryptionKey> Keys;
	}
}
