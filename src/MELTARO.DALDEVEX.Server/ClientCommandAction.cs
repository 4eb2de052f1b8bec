using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Register;

namespace MELTARO.DALDEVEX.Server
{
	/// <summary>
	/// Defines the actions to take, when the connection with its client ends.
	/// </summary>
	class ClientCommandAction
	{
		/// <summary>
		/// When both flags are false, the client loop keeps reading further commands on the same
		/// connection.
		/// </summary>
		public bool ShouldCloseConnection;
		public bool EnableInteractiveMode;
	}
}
