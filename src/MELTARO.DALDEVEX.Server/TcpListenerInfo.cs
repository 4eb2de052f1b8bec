/*
 * Groups one TCP listener with its accept thread, address, port and two lock objects created once
 * per instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System;

namespace MELTARO.DALDEVEX.Server
{
	class TcpListenerInfo
	{
		public readonly object AccepterStartupMutex = new Object();
		public readonly object ControlMutex = new Object();
		public TcpListener Listener;
		public Thread AcceptThread;
		public IPAddress IpAddress;
		public Int32 Port;
	}
}
