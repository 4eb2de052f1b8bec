namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// States for transaction data shareing
	/// </summary>
	public enum ShareState 
	{
		/// <summary>
		/// Wrong subid or data not available
		/// </summary>
		NotAvailable = 0,
		/// <summary>
		/// Transaction data is in download from primary register via auto sync
		/// </summary>
		Pending = 1,
		/// <summary>
		/// Transaction data is in download from primary register to subregisters via auto sync
		/// </summary>
		Success = 2,
		/// <summary>
		/// Repeated problems of auto sync, download without resolution
		/// </summary>
		Failed = 3,
		/// <summary>
		/// Remove data from cloud is valid returns unknown state
		/// </summary>
		DoneUnknown = 4,
		/// <summary>
		/// Record isn't marked as shareable
		/// </summary>
		NotShared = 5
	}
}
