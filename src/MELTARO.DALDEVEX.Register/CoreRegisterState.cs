using System;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Snapshot of the main state of the register core (DIAG, STATS).
	/// </summary>
	public class CoreRegisterState
	{
		public DateTimeOffset RegisterInit { get; set; }

		public DateTimeOffset RegisterLastWrite { get; set; }

		public uint TotalEntries { get; set; }

		public uint LocalEntries { get; set; }

		public long CloudQueueEntries { get; set; }

		/// <summary>
		/// Both cloud fields are nullable and stay null until assigned. Unset DateTimeOffset fields
		/// default to DateTimeOffset.MinValue instead.
		/// </summary>
		public TimeSpan? CloudOffset { get; set; }

		public DateTimeOffset? LastCloudContact { get; set; }

		public decimal GrandTotal { get; set; }

		public long GrandTotalTransactions { get; set; }
	}
}
