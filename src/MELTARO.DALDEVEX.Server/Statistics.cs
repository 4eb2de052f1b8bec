/*
 * Connection counters that ProxyHandler changes while holding _statsMutex.
 */
namespace MELTARO.DALDEVEX.Server
{
	class Statistics
	{
		public int TotalConnections;
		public int ActiveClientConnections;
		public int ActiveConnectionsToMaster;
	}
}
