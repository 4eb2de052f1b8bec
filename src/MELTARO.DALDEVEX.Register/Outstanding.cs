namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// A command line recorded while the master register was away, to be replayed upstream.
	/// </summary>
	public class Outstanding
	{
		/// <summary>
		/// This value is a uint, like GetRecordState's argument, while
		/// RegisterRecord.SequenceNumber is an int, so moving between them needs a conversion.
		/// </summary>
		public uint SequenceNumber { get; set; }

		public string Command { get; set; }

		public byte[] Data { get; set; }

		public bool AutoValidate { get; set; }
	}
}
