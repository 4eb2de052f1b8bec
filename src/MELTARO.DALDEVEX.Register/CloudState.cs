#region using


#endregion using

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// States of a register record (transaction) regarding
	/// the data original source or if they've been sent to cloud.
	/// </summary>
	public enum CloudState
	{
		/// <summary>
		/// Occurrence data (record) of  the original source is on
		/// the device (register)
		/// </summary>
		Local = 0,
		/// <summary>
		/// Occurrence data (record) of the original source data 
		/// confirms the cloud has successfully processed the record
		/// </summary>
		Delivered = 1,
		/// <summary>
		/// Data (record) occurrence of the original source data couldn't
		/// be processed
		/// </summary>
		NotAvailable = 2

	}
}
