using System;

namespace MELTARO.DALDEVEX.Register
{
	#region  Update Event Arguments
	/// <summary>
	/// This class defines the event arguments used for the callback to 
	/// UpdateRequired notification.
	/// </summary>
	public class UpdateDataEventArgs : EventArgs
	{
		/// <summary>
		/// Package download link
		/// </summary>
		public string PackageLink { get; set; }

		/// <summary>
		/// Package required version
		/// </summary>
		public string PackageVersion { get; set; }

		/// <summary>
		/// Package hash
		/// </summary>
		public string PackageHash { get; set; }

		/// <summary>
		/// Package size in bytes
		/// </summary>
		public int PackageSize { get; set; }

		/// <summary>
		/// Package state.
		/// </summary>
		public int PackageState { get; set; }

		/// <summary>
		/// Transit time to later installation.
		/// </summary>
		public DateTimeOffset UpdateHoldUntil { get; set; }

	}
	#endregion Update Event Arguments

	/// <summary>
	/// Contains cloud and sharing states of a single record.
	/// </summary>
	/// <seealso cref="CloudState"/>
	/// <seealso cref="ShareState"/>
	public struct RecordState
	{
		/// <summary>
		/// Cloud State of an transaction
		/// </summary>
		public CloudState Cloud;

		/// <summary>
		/// Sharing state of an transaction in the local network.
		/// </summary>
		public ShareState Sharing;
	}
}
