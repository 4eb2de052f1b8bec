using Universal.Common.Collections;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Information of subregister
	/// </summary>
	public class SubRegisterInfo
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public SubRegisterInfo()
		{
			// Set here so a new instance starts with an empty, non-null list; the public setter
			// can still replace it.
			FnSerials = new SerializableList<int>();
		}

		/// <summary>
		/// Creates the information for the sub register with the given id.
		/// </summary>
		/// <param name="subRegisterId">The sub register id.</param>
		public SubRegisterInfo(int subRegisterId)
			: this()
		{
			// Chaining to the default constructor ensures FnSerials exists here too.
			SubRegisterId = subRegisterId;
		}
		
		/// <summary>
		/// Sub register number of the sub register.
		/// </summary>
		public int SubRegisterId { get; set; }

		/// <summary>
		/// Collection of Fiscal numbers of sub register.
		/// </summary>
		public SerializableList<int> FnSerials { get; set; }

		/// <summary>
		/// Sub register state.
		/// </summary>
		public string State { get; set; }
	}
}
