/*
 * Plain holder for two settable strings, LastDate and LastData.
 */
namespace MELTARO.DALDEVEX.Server
{
	class GlobalInfo
	{
		public string LastDate { get; set; }
		public string LastData { get; set; }
	}
}
