/*
 * Base for a worker whose DoWork runs on its own thread. StartNewWorkerThread launches it and
 * WaitUntilStopped joins it.
 */
using System.Threading;

namespace Universal.Common
{
    public abstract class ManagableThread
    {
        private Thread _thread;

        public Thread StartNewWorkerThread()
        {
            _thread = new Thread(DoWork);
            _thread.Start();
            while (!_thread.IsAlive && (_thread.ThreadState & ThreadState.Unstarted) != 0) ;
            return _thread;
        }

        public void WaitUntilStopped()
        {
            // Calling this before StartNewWorkerThread fails, because _thread is still null.
            _thread.Join();
        }

        public abstract void DoWork();
        public abstract void RequestStop();
    }
}
