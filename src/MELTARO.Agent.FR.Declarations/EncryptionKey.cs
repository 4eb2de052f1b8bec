/*
 * A data contract that describes one key by its KeyName, an integer EncryptionMethod code and its
 * raw KeyBits, all three serialized as members.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace MELTARO.Agent.FR.Declarations
{
	[System.Runtime.Serialization.DataContract]
	public class EncryptionKey
	{
		[System.Runtime.Serialization.DataMember]
		public string KeyName;
		[System.Runtime.Serialization.DataMember]
		public int EncryptionMethod;
		[System.Runtime.Serialization.DataMember]
		public byte[] KeyBits;
	}
}
