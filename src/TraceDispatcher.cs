/*
 * Runs delegates one at a time, in queue order, on a single background thread shared by the whole
 * process. GetInstanceAddRef creates and starts the single instance on first use and counts each
 * caller; every Dispose call removes one count, and the last one stops the thread and drops the
 * instance so a later call builds a new one. BeginInvoke enqueues work and signals the thread,
 * which drains the queue until _suiside is set.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace ZensaRia {
    internal class TraceDispatcher : IDisposable {
        static object sync = new object();
        static TraceDispatcher _instance = null;
        int _refsCount = 0;

        protected class TraceDispatcherObject {
            private Delegate _action;
            private object[] _actionParams;

            public TraceDispatcherObject(Delegate action, object[] actionParams) {
                _action = action;
                _actionParams = actionParams;
            }

            /// <summary>
            /// Exceptions from an action are swallowed so one failing action cannot stop the
            /// thread.
            /// </summary>
            public void Invoke() {
                try {
                    _action.DynamicInvoke(_actionParams);
                }
                catch {
                }
            }
        }

        protected Queue<TraceDispatcherObject> _eventsQueue = new Queue<TraceDispatcherObject>();
        protected Thread _thread;
        /// <summary>
        /// Signals the thread that work was queued; the one-second wait timeout also lets it notice
        /// _suiside without a signal.
        /// </summary>
        protected AutoResetEvent _queueNoBlank = new AutoResetEvent(false);
        protected bool _suiside = false;

        private TraceDispatcher() {
            // A new thread is a foreground thread by default and keeps the process alive until
            // _suiside is set, hence the exit hook.
            _thread = new Thread(Run);
            System.Windows.Forms.Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
        }

        void Application_ApplicationExit(object sender,
                                         EventArgs e) {
            // Forces the count to zero so that application exit stops the thread no matter how
            // many holders remain.
            _refsCount = 0;
            Dispose(true);
        }

        ~TraceDispatcher() {
            Dispose(false);
        }

        public static TraceDispatcher GetInstanceAddRef() {
            lock ( sync ) {
                if ( _instance == null ) {
                    _instance = new TraceDispatcher();
                    _instance.Start();
                }
                _instance._refsCount++;
                return _instance;
            }
        }

        protected void Run() {
            while ( !_suiside ) {
                _queueNoBlank.WaitOne(1 * 1000);
                while ( !_suiside && (_eventsQueue.Count > 0) ) {
                    TraceDispatcherObject d = null;
                    lock ( _eventsQueue ) {
                        d = _eventsQueue.Dequeue();
                    }
                    d.Invoke();
                }
            }
        }

        public void Start() {
            _thread.Start();
        }

        public void Terminate() {
            _suiside = true;
            _queueNoBlank.Set();
            // Joining an unstarted thread would throw, so that case returns at once; otherwise it
            // waits at most one second.
            if ( _thread.ThreadState == ThreadState.Unstarted ) return;
            _thread.Join(1 * 1000);
        }

        public void BeginInvoke(Delegate action,
                                object[] actionParams) {
            // Work queued before Start is dropped.
            if ( _thread.ThreadState == ThreadState.Unstarted ) return;

            TraceDispatcherObject d = new TraceDispatcherObject(action, actionParams);
            lock ( _eventsQueue ) {
                _eventsQueue.Enqueue(d);
            }
            _queueNoBlank.Set();
        }

        private bool _disposed = false;
        public void Dispose() {
            Dispose(true);
        }

        private void Dispose(bool disposing) {
            if ( !_disposed ) {
                if ( disposing ) {
                    lock ( sync ) {
                        // Only the call that brings the count to zero shuts down; earlier calls
                        // just give back a reference.
                        if ( (--_refsCount) <= 0 ) {
                            Terminate();
                            System.Windows.Forms.Application.ApplicationExit -= new EventHandler(Application_ApplicationExit);
                            _disposed = true;
                            _instance = null;
                            GC.SuppressFinalize(this);
                        }
                    }
                }
                else {
                    // The finalizer path only asks the thread to stop; it neither waits nor
                    // unhooks the exit handler.
                    _suiside = true;
                    _disposed = true;
                }
            }
        }
    }
}
