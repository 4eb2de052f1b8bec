/*
 * Bundles an accepted TcpClient with two lock objects supplied by the caller and exposes all three
 * as read-only properties, so they can be handed on together as one value; the class itself never
 * locks on them.
 */
using System;

namespace MELTARO.DALDEVEX.Server
{
    internal class ConnectionInfo
    {
        private readonly System.Net.Sockets.TcpClient _client;
        private readonly Object _mutex;
        private readonly Object _controlmutex;

        /// <summary>
        /// The mutex objects are kept by reference, so every holder of this instance locks on the
        /// same objects the caller passed in.
        /// </summary>
        public ConnectionInfo(System.Net.Sockets.TcpClient client, Object startupMutex, Object controlMutex)
        {
            _client = client;
            _mutex = startupMutex;
            _controlmutex = controlMutex;
        }

        public System.Net.Sockets.TcpClient Client
        {
            get { return _client; }
        }

        public Object StartupMutex
        {
            get { return _mutex; }
        }

        public Object ControlMutex
        {
            get { return _controlmutex; }
        }
    }
}
