/*
 * Holds the setup path that OnInstallRequest copies into InstallRequestEventArgsV3.
 */
namespace MELTARO.DALDEVEX.Server
{
	class InstallDataEventArgs
	{
		public string FullSetupPath { get; set; }
	}
}
