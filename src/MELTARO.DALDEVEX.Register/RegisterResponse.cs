using System;
using System.Collections.Generic;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Answer of the register core to a register action (TRA, FIXFN, REF, ATT, LOG, ACTIVATE).
	/// </summary>
	public class RegisterResponse
	{
		/// <summary>
		/// The server treats only Success as a completed action. On any other kind it passes
		/// Message on to the client as the reason.
		/// </summary>
		public RegisterResponseKind Kind { get; set; }

		/// <summary>
		/// Human readable reason, e.g. the first invalid argument.
		/// </summary>
		public string Message { get; set; }

		public uint? SequenceNumber { get; set; }

		public string FiscalNumber { get; set; }

		/// <summary>
		/// Transaction date (yyyyMMdd).
		/// </summary>
		public string TransactionDate { get; set; }

		/// <summary>
		/// Transaction time (HH:mm:ss).
		/// </summary>
		public string TransactionTime { get; set; }

		public string Query { get; set; }

		public IEnumerable<string> WarningCodes { get; set; }

		/// <summary>
		/// Time the caller has to wait before the next register action.
		/// </summary>
		public TimeSpan Throttle { get; set; }
	}
}
