/*
 * Runs the server's network side: UDP discovery broadcasts, one UDP receiver per local address,
 * duplicate-instance detection, TCP listener startup and the staged shutdown of these threads,
 * plus a statistics reply, an update safe-stop retry loop and a version string. Each Start method
 * creates a background thread and holds a startup mutex while waiting for the new thread to pulse
 * it. The worker threads loop while _state is Starting or Running and re-check it after each
 * Monitor.Wait on _masterMutex or _daldevexPartnerMutex. The Stop methods therefore pulse those
 * monitors, then Join the thread with a timeout and abort it if the timeout passes. The
 * Broadcaster announces one state line per active listener, the receivers parse incoming lines
 * into _daldevexPartners, and BroadcastReceiver checks that list against this register and queues
 * Stop() when another master uses the same register number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Register;
using Universal.Common;

namespace MELTARO.DALDEVEX.Server
{
    public sealed partial class DALDEVEXServer : MarshalByRefObject, IDisposable, ILoaderV3, IUpdateV3
    {
        #region Startup/Shutdown network part

        /// <summary>
        /// this thread regularly sends UPD packets on each found network device, rotating over all instance ids found
        /// </summary>
        private void Broadcaster()
        {
            // pulse startup
            lock (_broadcastStartupMutex)
            {
                // Pulsing under the startup mutex releases StartBroadcaster, which holds this
                // mutex while starting the thread and waits on it. The pulse cannot be lost
                // because the starter gives up the lock only inside Monitor.Wait.
                Monitor.PulseAll(_broadcastStartupMutex);
            }

            // random source
            var rdm = new Random();

            // event
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information,
                "DALDEVEX_STARTUP_BC", "Broadcaster"));

            bool cont;
            lock (_masterMutex)
            {
                // The first loop decision uses the same state test as the end of each iteration,
                // so if the service is neither Starting nor Running no packet is ever sent. The
                // instance id is renewed once, before the first broadcast, and only when a
                // register exists.
                cont = _state == ServiceState.Starting || _state == ServiceState.Running;
                if (_register != null)
                {
                    _register.RenewInstanceId();
                }
            }

            while (cont)
            {
                try
                {
                    // for all active listeners ports

                    var endpoints = new List<IPEndPoint>();
                    // _activeListeners is read without a lock and is null after StopSocketServers;
                    // in that case this round sends nothing and goes straight to the wait.
                    if (_activeListeners != null)
                    {
                        endpoints =
                            _activeListeners.Select(tcpListenerInfo => new IPEndPoint(tcpListenerInfo.IpAddress, tcpListenerInfo.Port))
                                .ToList();
                    }

                    foreach (var endpoint in endpoints)
                    {
                        // A state response is built for each listener so each packet advertises
                        // the port that listener actually bound, which can differ from the desired
                        // port because StartSocketServer may fall back to a free one.
                        var response = GenerateDaldevexStateResponse(null, true, endpoint.Port);

                        // The line is terminated with CRLF and sent as UTF-8, the encoding
                        // OneBroadcastReceiver uses to decode incoming datagrams.
                        var responseBinary = System.Text.Encoding.UTF8.GetBytes(response.CompleteLine + "\r\n");

                        try
                        {
                            // Only IPv4 listeners are announced; endpoints of any other address
                            // family are skipped without logging.
                            if (endpoint.AddressFamily == AddressFamily.InterNetwork)
                            {
                                using (var sendingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                                {
                                    sendingSocket.ExclusiveAddressUse = false;

                                    // allows the same port to listen multiple instances on the same network device
                                    sendingSocket.SetSocketOption(
                                        SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                                    sendingSocket.EnableBroadcast = true;
                                    // Binding to the listener's own address with port 0 sends the
                                    // datagram out from that address on an ephemeral port, so each
                                    // local address gets its own announcement.
                                    sendingSocket.Bind(new IPEndPoint(endpoint.Address, 0));

                                    using (var udpClient = new UdpClient
                                    {
                                        Client = sendingSocket
                                    })
                                    {
                                        // The destination is the configured broadcast address on
                                        // DefaultServerPort, the same port every
                                        // OneBroadcastReceiver binds.
                                        udpClient.Send(
                                            responseBinary, responseBinary.Length,
                                            new IPEndPoint(IPAddress.Parse(_config.BroadcastAddress), DefaultServerPort));
                                    }
                                }
                            }
                        }
                        catch (Exception exw)
                        {
                            // A failure on one endpoint is logged with the full exception and the
                            // loop goes on with the next endpoint.
                            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_BCSX", exw.ToString()));
                        }
                    }
                }
                catch (Exception exx)
                {
                    // Errors outside the per-endpoint send, such as building the endpoint list,
                    // are logged with the message only, and the thread still proceeds to the wait.
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_BCX", exx.Message));
                }

                // randomize wait time between 90% and 110% of the broadcast interval
                var minWaitTime = _defaultBroadcastInterval.TotalSeconds * 0.9;
                // Example: with a 30 second interval, minWaitTime is 27 s and the random part adds
                // 0 to 6 s, so each wait lies between 27 and 33 s.
                var curWaitTime = minWaitTime + rdm.NextDouble() * _defaultBroadcastInterval.TotalSeconds * 0.2;

                lock (_masterMutex)
                {
                    // wait some time until next blink, or shutdown signal triggers immediately
                    Monitor.Wait(_masterMutex, TimeSpan.FromSeconds(curWaitTime));
                    // Monitor.Wait returns early when a stop method pulses _masterMutex; the state
                    // is re-read under the same lock, so a shutdown ends the loop without waiting
                    // out the interval.
                    cont = _state == ServiceState.Starting
                           || _state == ServiceState.Running;
                }
            }

            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information,
                "DALDEVEX_SHUTDOWN_BC", "Broadcaster"));
        }

        /// <summary>
        /// check for incoming broadcast messages - valid DALDEVEX events are kept in list
        /// </summary>
        private void OneBroadcastReceiver(object state)
        {
            // The thread pool hands the address over as an object; a state that is not an
            // IPAddress returns here before the start is counted.
            var ipToListen = state as IPAddress;
            if (ipToListen == null)
            {
                return;
            }

            lock (_masterMutex)
            {
                // Each receiver counts its start and pulses _masterMutex, so BroadcastReceiver's
                // startup loop sees the new count without waiting for its 200 ms poll.
                _brStartCounter++;
                Monitor.PulseAll(_masterMutex);
            }

            try
            {
                bool cont;
                lock (_masterMutex)
                {
                    cont = _mayRunBroadcastReceiver;
                }

                // One 65535-byte buffer is reused for every datagram this receiver reads.
                var buffer = new byte[65535];

                while (cont)
                {
                    // EndPoint allows to recv from any kind of sources
                    EndPoint senderEndpoint = new IPEndPoint(IPAddress.Any, 0);

                    var readBufferSize = 0;

                    try
                    {
                        // A fresh socket is created, bound, read once and closed in every
                        // iteration, so the run flag is re-checked at least after each 100 ms
                        // receive timeout.
                        using (var newsock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                        {
                            newsock.ExclusiveAddressUse = false;
                            newsock.Blocking = true;
                            newsock.ReceiveTimeout = 100; // ms
                            // ReuseAddress is set before binding the shared DefaultServerPort, so
                            // several receivers and instances on one machine can bind it together.
                            try
                            {
                                newsock.SetSocketOption(
                                    SocketOptionLevel.Socket,
                                    SocketOptionName.ReuseAddress,
                                    true);
                                // a socket bound to a unicast address gets no broadcast; with ReuseAddress all instances get them
                                newsock.Bind(new IPEndPoint(IPAddress.Any, DefaultServerPort));
                            }
                            catch (SocketException)
                            {
                                // When binding fails, the loop pauses about 100 ms on _masterMutex
                                // before the next attempt; a pulse from a stop method cuts the
                                // pause short.
                                lock (_masterMutex)
                                {
                                    Monitor.Wait(_masterMutex, 100);
                                }
                            }

                            // ReceiveFrom runs only on a bound socket; a receive timeout throws a
                            // SocketException, which the catch below swallows, leaving
                            // readBufferSize at 0.
                            if (newsock.IsBound)
                            {
                                readBufferSize = newsock.ReceiveFrom(buffer, ref senderEndpoint);
                            }

                            newsock.Close();
                        }
                    }
                    catch (SocketException)
                    {
                    }

                    // Zero bytes means a timeout, a failed bind or an empty datagram, and nothing
                    // is parsed.
                    if (readBufferSize > 0)
                    {
                        var dataIn = System.Text.Encoding.UTF8.GetString(buffer, 0, readBufferSize);

                        var packetIndex = 0;
                        string receivedData = null;

                        // Parsing starts at index 0; only a non-null payload counts as a partner
                        // announcement, and any other datagram is dropped.
                        var responsePayload = Parser.ParseResponseBroadcast(dataIn, ref packetIndex, out receivedData);

                        if (responsePayload != null)
                        {
                            var endp = senderEndpoint as IPEndPoint;
                            if (endp != null)
                            {
                                // The partner is recorded under the sender address taken from the
                                // datagram, together with the parameters parsed from the line.
                                var partner = new PartnerDaldevexServerInfo(endp.Address, responsePayload.Parameters);

                                _daldevexPartners.AddInfo(partner);

                                lock (_daldevexPartnerMutex)
                                {
                                    // Pulsing _daldevexPartnerMutex wakes BroadcastReceiver from
                                    // its 5 s wait so the new entry is analysed at once.
                                    Monitor.PulseAll(_daldevexPartnerMutex);
                                }
                            }
                        }
                    }

                    lock (_masterMutex)
                    {
                        cont = _mayRunBroadcastReceiver;
                    }
                }
            }

            finally
            {
                // The stop is counted in finally, so BroadcastReceiver's shutdown wait and its
                // early-stop check also see receivers that ended with an exception.
                lock (_masterMutex)
                {
                    _brStopCounter++;
                    Monitor.PulseAll(_masterMutex);
                }
            }
        }

        /// <summary>
        /// receives and forwards DALDEVEX broadcast events
        /// </summary>
        private void BroadcastReceiver()
        {
            lock (_broadcastReceiverStartupMutex)
            {
                // Same startup handshake as the broadcaster, releasing StartBroadcastReceiver's
                // wait on _broadcastReceiverStartupMutex.
                Monitor.PulseAll(_broadcastReceiverStartupMutex);
            }

            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "DALDEVEX_STARTUP_BCR", "BroadcastReceiver"));

            try
            {
                // The counters are reset before any receiver of this run is queued, so no receiver
                // can be counting at this point.
                _brStartCounter = 0;
                _brStopCounter = 0;

                lock (_masterMutex)
                {
                    // _mayRunBroadcastReceiver is the flag every OneBroadcastReceiver polls; once
                    // it is false they all leave their loops.
                    _mayRunBroadcastReceiver = _state == ServiceState.Starting || _state == ServiceState.Running;
                    if (!_mayRunBroadcastReceiver)
                    {
                        return;
                    }
                }

                // One receiver is started per address in IpAddressList, and imax is the number of
                // starts and stops to wait for.
                var listeners = IpAddressList;
                var imax = listeners.Count;

                int wc;
                int cpc;
                ThreadPool.GetAvailableThreads(out wc, out cpc);

                // The receivers hold pool threads for their whole life, so startup fails at once
                // when fewer workers are free than receivers are needed; for example 4 addresses
                // with 3 free workers throws here.
                if (wc < imax)
                {
                    throw new TimeoutException("will never startup because of threadpool outage!");
                }

                foreach (var eachIp in listeners)
                {
                    ThreadPool.QueueUserWorkItem(OneBroadcastReceiver, eachIp);
                }

                // wait for counter being ready

                var cont = true;
                var stpw = new Stopwatch();
                stpw.Start();

                // Polls under _masterMutex every 200 ms, or sooner on a receiver's pulse, for at
                // most 10 s until all imax receivers have counted their start.
                while (cont && stpw.Elapsed < TimeSpan.FromSeconds(10))
                {
                    lock (_masterMutex)
                    {
                        cont = _brStartCounter < imax;
                        // A receiver that already stopped during startup aborts this thread with
                        // an exception; the finally block still logs the shutdown.
                        if (_brStopCounter > 0)
                        {
                            throw new InvalidOperationException("One Stopped before all started");
                        }

                        if (cont)
                        {
                            Monitor.Wait(_masterMutex, 200);
                        }
                    }
                }

                if (cont)
                {
                    throw new TimeoutException("Problem startup");
                }

                // upon each partner change, this will try to safe stop

                while (true)
                {
                    // The main loop holds _daldevexPartnerMutex, the monitor each receiver pulses
                    // after adding a partner; it wakes on that pulse, on StopBroadcastReceiver's
                    // pulse, or after 5 s.
                    lock (_daldevexPartnerMutex)
                    {
                        // The flag is recomputed from _state before and after each analysis;
                        // writing false here is also what tells all receivers to stop.
                        _mayRunBroadcastReceiver = _state == ServiceState.Starting || _state == ServiceState.Running;
                        if (!_mayRunBroadcastReceiver)
                        {
                            break;
                        }

                        // Analyse changes
                        AnalyseDaldevexPartners();

                        // wait until changes occur
                        _mayRunBroadcastReceiver = _state == ServiceState.Starting || _state == ServiceState.Running;
                        if (!_mayRunBroadcastReceiver)
                        {
                            break;
                        }

                        Monitor.Wait(_daldevexPartnerMutex, 5000);
                    }
                }

                lock (_masterMutex)
                {
                    // Pulsing _masterMutex cuts short any receiver's bind-retry pause; this thread
                    // then waits in 100 ms steps until all imax receivers have counted their stop
                    // or the stopwatch limit passes.
                    Monitor.PulseAll(_masterMutex);

                    // wait until all BroadcastReceivers shut down
                    var stpw2 = new Stopwatch();
                    stpw2.Start();
                    while (_brStopCounter < imax && stpw2.Elapsed < TimeSpan.FromSeconds(1500))
                    {
                        Monitor.Wait(_masterMutex, 100);
                    }
                }
            }

            finally
            {
                // Logged on every exit path, including the early return when the service is not
                // starting or running, and exceptions.
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "DALDEVEX_SHUTDOWN_BCR", "BroadcastReceiver"));
            }
        }

        /// <summary>
        /// Runs with _daldevexPartnerMutex held by BroadcastReceiver and then takes _masterMutex;
        /// it does nothing until a register number exists.
        /// </summary>
        private void AnalyseDaldevexPartners()
        {
            lock (_masterMutex)
            {
                if (RegisterNumber == null)
                {
                    return;
                }

                // This instance's own id is marked in the partner list before the list is queried.
                _daldevexPartners.SetSelf(_register.InstanceId);
                var allPartnerInstancesWithSameRegisternumber = _daldevexPartners.GetInfoByRegisterNumber(
                    _register.RegisterNumber,
                    DALDEVEXMode.Master,
                    RegisterState.Loaded);

                // A partner leads to shutdown only when it has the same register number and a
                // different instance id, is neither a hot nor a cold standby, and this server runs
                // in none of ServerHot, ServerCold, SlaveOnline or SlaveOffline; a Master seeing
                // another Master with its number therefore queues its own Stop.
                foreach (var partnerDaldevexServerInfo in allPartnerInstancesWithSameRegisternumber)
                {
                    // both have same register number
                    if (_register.RegisterNumber.Equals(partnerDaldevexServerInfo.RegisterNumber))
                    {
                        // decide if this one shall shut down!
                        if (!_register.InstanceId.Equals(partnerDaldevexServerInfo.InstanceGuid) // two different registers
                            && partnerDaldevexServerInfo.Mode != DALDEVEXMode.ServerHot // but no standby server
                            && partnerDaldevexServerInfo.Mode != DALDEVEXMode.ServerCold // but no cold standby server
                            && _config.DaldevexMode != DALDEVEXMode.ServerHot // and no standby server
                            && _config.DaldevexMode != DALDEVEXMode.SlaveOnline // and no sub-register (it has its master's number)
                            && _config.DaldevexMode != DALDEVEXMode.SlaveOffline
                            && _config.DaldevexMode != DALDEVEXMode.ServerCold)
                        // and no cold standby server
                        {
                            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DUPLICATE",
                                "Received shutdown command from someother instance -> shutdown"));

                            // exception here is fatal
                            try
                            {
                                // The duplicate is logged through the register; a null result is
                                // turned into an InvalidOperationException so it reaches the same
                                // handler as a thrown one, while other exception types leave this
                                // method.
                                var lr = _register.LogEvent(null, "DUPLICATE", null, null);

                                if (lr == null)
                                {
                                    throw new InvalidOperationException("Logging the Duplicate FAILED");
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DUPLICATE",
                                    "Exception on Logging the Duplicate!"));
                            }

                            // Stop is queued rather than called inline, so it runs on a pool
                            // thread after this thread releases _masterMutex and
                            // _daldevexPartnerMutex; each analysis round that finds a conflicting
                            // partner queues another one.
                            ThreadPool.QueueUserWorkItem(state =>
                            {
                                // Safe-Stop on our own
                                Stop();
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops network services
        /// </summary>
        private void StopLocalNetwork()
        {
            // Listeners and their accepters stop first, then the upstream watcher, the broadcast
            // receiver and finally the broadcaster; each step pulses its monitors and joins its
            // thread with a timeout.
            StopSocketServers();

            StopUpstreamWatcher();

            StopBroadcastReceiver();

            StopBroadcaster();

            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information,
                "DALDEVEX_SHUTDOWN_NETWORK", "Network Interface shut down"));
        }

        /// <summary>
        /// stop the accepter and remove from list of available listeners
        /// </summary>
        /// <param name="info">the socket listener to stop</param>
        private void StopSocketServer(TcpListenerInfo info)
        {
            if (info == null)
            {
                return;
            }

            // "silent" stop
            if (info.Listener != null)
            {
                // The listener is stopped before the join so a blocking accept in the accepter
                // thread can end.
                info.Listener.Stop();
            }

            if (info.AcceptThread == null)
            {
                return;
            }

            // An aborted thread is not joined; otherwise the join waits up to
            // _accepterShutdownTimeout, then logs a warning with the thread name and aborts the
            // thread.
            if (info.AcceptThread.ThreadState != System.Threading.ThreadState.Aborted)
            {
                if (!info.AcceptThread.Join(_accepterShutdownTimeout))
                {
                    this.OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_SHUTDOWN_ACTIMEOUT",
                        info.AcceptThread.Name));
                    info.AcceptThread.Abort();
                }
            }

            // Clearing AcceptThread makes a repeated call return at the null check above.
            info.AcceptThread = null;
        }

        private void StopSocketServers()
        {
            lock (_masterMutex)
            {
                // The pulses before and after stopping the listeners wake every thread waiting on
                // _masterMutex so it re-reads the state.
                Monitor.PulseAll(_masterMutex);
            }

            // clear shutdown of all listeners established if not done by any other breakdown procedure
            if (_activeListeners != null)
            {
                foreach (var activeListener in _activeListeners)
                {
                    StopSocketServer(activeListener);
                }
            }

            lock (_masterMutex)
            {
                Monitor.PulseAll(_masterMutex);
            }

            // With _activeListeners null, the Broadcaster builds an empty endpoint list and stops
            // announcing ports.
            _activeListeners = null;
        }

        /// <summary>
        /// Stops watchdog that frees devices when xmit takes too long
        /// </summary>
        private void StopUpstreamWatcher()
        {
            // Pending watchdog timeouts are aborted first, then _upstreamControl is pulsed to wake
            // the watcher thread before the join.
            _upstreamWatcherTimeoutControl.AbortAll();

            lock (_upstreamControl)
            {
                Monitor.PulseAll(_upstreamControl);
                if (_upstreamWatcherThread == null)
                {
                    return;
                }
            }

            // An aborted thread is not joined; otherwise the join waits up to
            // _threadShutdownTimeout before logging and aborting.
            if (_upstreamWatcherThread.ThreadState != System.Threading.ThreadState.Aborted)
            {
                if (!_upstreamWatcherThread.Join(_threadShutdownTimeout))
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_SHUTDOWN_UWTIMEOUT",
                        "UpstreamWatcher"));
                    _upstreamWatcherThread.Abort();
                }
            }
            _upstreamWatcherThread = null;
            // Clearing the partner list drops every entry learned from broadcasts.
            _daldevexPartners.Clear();
        }

        /// <summary>
        /// stop the broadcaster thread
        /// </summary>
        private void StopBroadcaster()
        {
            lock (_masterMutex)
            {
                // The pulse ends the broadcaster only when _state is already outside Starting and
                // Running; otherwise it merely starts the next round early.
                Monitor.PulseAll(_masterMutex);

                if (_broadCastThread == null)
                {
                    return;
                }
            }

            if (_broadCastThread.ThreadState != System.Threading.ThreadState.Aborted)
            {
                if (!_broadCastThread.Join(_threadShutdownTimeout))
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_SHUTDOWN_BRTIMEOUT",
                        "BroadcasterThread"));
                    _broadCastThread.Abort();
                }
            }

            _broadCastThread = null;
        }

        /// <summary>
        /// stop the broadcast receiver thread
        /// </summary>
        private void StopBroadcastReceiver()
        {
            lock (_masterMutex)
            {
                // _masterMutex is pulsed for the receivers' bind-retry pauses and the receiver's
                // shutdown wait, and _daldevexPartnerMutex below for the main loop's 5 s wait.
                Monitor.PulseAll(_masterMutex);
                if (_broadCastReceiverThread == null)
                {
                    return;
                }
            }

            lock (_daldevexPartnerMutex)
            {
                Monitor.PulseAll(_daldevexPartnerMutex);
                if (_broadCastReceiverThread == null)
                {
                    return;
                }
            }

            if (_broadCastReceiverThread.ThreadState != System.Threading.ThreadState.Aborted)
            {
                if (!_broadCastReceiverThread.Join(_threadShutdownTimeout))
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_SHUTDOWN_BCRTIMEOUT",
                        "BroadcastReceiverThread"));
                    _broadCastReceiverThread.Abort();
                }
            }

            _broadCastReceiverThread = null;
        }

        private bool StartBroadcastReceiver()
        {
            _broadCastReceiverThread = new Thread(BroadcastReceiver)
            {
                IsBackground = true,
                Name = "DALDEVEX-BroadcastReceiver"
            };

            lock (_broadcastReceiverStartupMutex)
            {
                _broadCastReceiverThread.Start();

                // The thread is started under the lock, so its first pulse, which needs the same
                // lock, can only come once this thread is waiting; a false result only reports the
                // timeout, and the started thread keeps running.
                if (!Monitor.Wait(_broadcastReceiverStartupMutex, _threadStartupTimeout))
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_STARTUP_BCRTIMEOUT",
                        "BroadcastReceiverThread"));
                    return false;
                }
            }

            return true;
        }

        private bool StartUpstreamWatcher()
        {
            // create new one
            _upstreamWatcherThread = new Thread(UpstreamWatcher)
            {
                IsBackground = true,
                Name = "DALDEVEX-UpstreamWatcher"
            };

            // Same handshake: the watcher thread is expected to pulse _upstreamWatcherStartupMutex
            // within _threadStartupTimeout, otherwise false is returned.
            lock (_upstreamWatcherStartupMutex)
            {
                _upstreamWatcherThread.Start();

                // wait for being up
                if (!Monitor.Wait(_upstreamWatcherStartupMutex, _threadStartupTimeout))
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_STARTUP_UWTIMEOUT",
                        "UpstreamWatcher"));
                    return false;
                }
            }

            return true;
        }

        private bool StartBroadcaster()
        {
            _broadCastThread = new Thread(Broadcaster)
            {
                IsBackground = true,
                Name = "DALDEVEX-Broadcaster"
            };

            // start 
            lock (_broadcastStartupMutex)
            {
                // Started under _broadcastStartupMutex so the pulse at the top of Broadcaster
                // cannot come before this Wait.
                _broadCastThread.Start();

                // wait for being up
                if (!Monitor.Wait(_broadcastStartupMutex, _threadStartupTimeout))
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_STARTUP_BCTIMEOUT",
                        "BroadcasterThread"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// create and start the socket server at
        /// </summary>
        /// <param name="add">IpAddress to bind and listen to</param>
        /// <param name="desiredPort">Actual port to listen to</param>
        /// <returns>Socket server created</returns>
        private TcpListenerInfo StartSocketServer(IPAddress add, int desiredPort)
        {
            // Returns null when the listener cannot start or the accepter does not signal in time;
            // otherwise the info holds the listener, the port actually used, the address and the
            // running accept thread.
            var rv = new TcpListenerInfo();

            // allow to fall back to next free port if port is occupied
            var port = Network.FindFreeDynamicPort(add, desiredPort);

            try
            {
                // create listener
                rv.Listener = new TcpListener(add, port)
                {
                    ExclusiveAddressUse = true
                };
                // old connections of the port (TIME_WAIT after a restart) must not keep it from listening again;
                // Windows refuses address reuse next to exclusive use
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    rv.Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                // begin listening
                rv.Listener.Start();

                // The logged port is the one FindFreeDynamicPort chose, which may differ from
                // desiredPort.
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "DALDEVEX_STARTUP_LISTEN",
                    "listening on " + add + " on port " + port));
            }
            catch (SocketException ex)
            {
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "DALDEVEX_STARTUP_LISTENX",
                    ex.Message));
                rv.Listener = null;

                return null;
            }

            // Port and address are set only after a successful start; Broadcaster reads them to
            // build its endpoints.
            rv.Port = port;
            rv.IpAddress = add;

            // create accepter, we must wait for its startup
            rv.AcceptThread = new Thread(Accepter)
            {
                IsBackground = true,
                Name = "DALDEVEX-AccepterThread " + add
            };

            // start accepting on server
            lock (rv.AccepterStartupMutex)
            {
                // Accepter receives the info object and must pulse AccepterStartupMutex; on
                // timeout the listener is stopped and null is returned without joining the thread.
                rv.AcceptThread.Start(rv);

                if (!Monitor.Wait(rv.AccepterStartupMutex, _accepterStartupTimeout))
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_STARTUP_LISTENTIMEOUT",
                        "AccepterThread"));
                    rv.Listener.Stop();
                    return null;
                }
            }

            return rv;
        }

        #endregion

        /// <summary>
        /// Generates command response for MELTARO STATS
        /// </summary>
        /// <returns>the generated response</returns>
        private IEnumerable<Command> GenerateStatisticsResponse(Command clientCommand)
        {
            // Without a register only the not-activated response is returned; with one, up to
            // three STATS lines are followed by a closing STATS line whose Subcode echoes the
            // client's command code, and a null MainState yields the closing line alone.
            if (_register != null)
            {
                var inf = _register.MainState;
                var rv = new List<Command>();
                if (inf != null)
                {
                    rv.Add(
                        MakeStatsResponseCommand(string.Format("Register Init : {0}",
                            inf.RegisterInit.ToRoundedSecondString())));
                    rv.Add(
                        MakeStatsResponseCommand(string.Format("Last Write    : {0}",
                            inf.RegisterLastWrite.ToRoundedSecondString())));
                    // The grand total uses two decimals in invariant culture, right-aligned in 12
                    // characters: 1234.5 becomes "     1234.50".
                    rv.Add(
                        MakeStatsResponseCommand(string.Format("Grand Total   : {0,12} ({1} transactions)",
                            inf.GrandTotal.ToString("0.00", CultureInfo.InvariantCulture),
                            inf.GrandTotalTransactions)));
                }
                var fin = new Command {Code = "STATS", Subcode = clientCommand.Code, Text = "completed"};
                rv.Add(fin);
                return rv;
            }
            else
            {
                var rv = new List<Command>();
                rv.AddRange(this.GenerateNotActivatedResponse());
                return rv;
            }
        }

        /// <summary>
        /// generates a statistics response
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private Command MakeStatsResponseCommand(string text)
        {
            // These lines carry no Subcode; only the closing "completed" command sets one.
            return new Command {Code = "STATS", Text = text};
        }

        /// <summary>
        /// checks whether the update should be postponed or a shutdown may be issued
        /// </summary>
        private void TrySafeStop()
        {
            // A non-null waithint at the end means the check is repeated later; null means no
            // retry is scheduled.
            string waithint = null;
            lock (_masterMutex)
            {
                if (!_currentUpdateHold.HasValue) // some other has called postpone on us
                    return;

                // While Starting or ShutdownRequest, waits up to one minute on _masterMutex,
                // releasing it meanwhile, then continues with whatever state holds afterwards.
                if (_state == ServiceState.Starting || _state == ServiceState.ShutdownRequest)
                {
                    Monitor.Wait(_masterMutex, TimeSpan.FromMinutes(1));
                }

                // Only the Running state leads to a decision; in any other state waithint stays
                // null and the retry chain ends.
                if (_state == ServiceState.Running)
                {
                    // An attached debugger always holds the update, even when it is forced.
                    if (Debugger.IsAttached)
                    {
                        waithint = "update held because of debugging session";
                    }
                    else if ((_register.MainState != null &&
                        _register.MainState.CloudQueueEntries == 0) || _updateForced)
                    {
                        // no outstanding unclosures and no pending transactions

                        if (_register.ReferenceDateTimeOffset >= _currentUpdateHold.Value || _updateForced)
                        {
                            // store information on state for auto start

                            _register.PrepareInstallUpdate();

                            // ask updater to install now
                            OnInstallRequest(new InstallDataEventArgs { FullSetupPath = _currentUpdatePath });
                        }
                        else if (_register.ReferenceDateTimeOffset >= _currentUpdateHold.Value - _defaultShutdownWarningPeriod)
                        {
                            // Example with hold time H and a 30 minute warning period: at H-40 min
                            // no warning is shown, at H-20 min the warning is enabled, at H or
                            // later the update installs.
                            waithint = "update held until " + _currentUpdateHold;
                            _register.ShutdownWarningActive = true; // enables the shutdown warning in the online box
                        }
                        else
                        {
                            waithint = "update held until " + _currentUpdateHold;
                            _register.ShutdownWarningActive = false;
                        }
                    }
                    else
                    {
                        waithint = "cloud not empty";
                    }
                }
            }

            // Each call schedules at most one follow-up on a new background thread, which sleeps
            // _trySafeStopInterval and then calls this method again.
            if (waithint != null)
            {
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "UPDATE_REQUEUED",
                        "SafeStop requeued (" + waithint + ")"));

                ParameterizedThreadStart helper = state =>
                    {
                        Thread.Sleep(_trySafeStopInterval);
                        TrySafeStop();
                    };

                var tx = new Thread(helper)
                {
                    IsBackground = true,
                    Name = "TrySafeStopThread"
                };

                tx.Start();
            }
        }

        private void RegisterStartUpdateProcedure(object sender, UpdateDataEventArgs e)
        {
            // OnUpdateRequest is raised on a pool thread, so the event source calling this handler
            // does not wait for the update procedure.
            ThreadPool.QueueUserWorkItem(state => { OnUpdateRequest(e); });
        }

        public string Version
        {
            get
            {
                var assemblyInfo = this.GetType().Assembly;
                var version = assemblyInfo.GetName().Version;
                return "R" + version.Major + "." + version.Minor;
            }
        }
    }
}
