/*
 * Turns DetailType values into int constants so they can be compared with record entry types and
 * used as case labels.
 */
using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Entry types of register records (values of <see cref="DetailType"/>).
	/// </summary>
	public static class RegisterEntryType
	{
		public const int Transaction = (int)DetailType.RegisterTransaction;
		public const int Reference = (int)DetailType.ReferenceTransaction;
		public const int Attachment = (int)DetailType.RegisterAttachment;
		public const int Log = (int)DetailType.OperationLog;
#pragma warning disable 618
		/// <summary>
		/// Warning 618 is the obsolete-member warning. It is switched off only around this
		/// reference to InitCertificate.
		/// </summary>
		public const int CreateCertRequest = (int)DetailType.InitCertificate;
#pragma warning restore 618
		public const int KeyChange = (int)DetailType.PeriodKey;
	}
}
