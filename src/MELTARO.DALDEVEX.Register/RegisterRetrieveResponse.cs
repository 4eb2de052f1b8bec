using System.Collections.Generic;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Answer of the register core to a retrieval (FETCH, GET).
	/// </summary>
	public class RegisterRetrieveResponse
	{
		/// <summary>
		/// The server reads Buffer only on Success. RowNotFound and RowIsEmpty are answered without
		/// touching it.
		/// </summary>
		public RegisterResponseKind Kind { get; set; }

		/// <summary>
		/// The binary content; not null on success.
		/// </summary>
		public byte[] Buffer { get; set; }

		/// <summary>
		/// The parameters of the record ("D" as yyyyMMdd).
		/// </summary>
		public IEnumerable<KeyValuePair<string, object>> Parameters { get; set; }
	}
}
