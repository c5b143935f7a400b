/*
 * Runs a subclass's DoWork on a new background STA thread, either fire-and-forget through Start or
 * blocking through StartAndWait, which waits on an event that Run signals once the work ends,
 * however it ends.
 */
using System;
using System.Threading;

namespace DeployLX.Licensing.Limits {
    internal abstract class BackgroundRunner {

        private bool rethrowOnFailure = false;

        //==========================================================
        public void Start() {
            Thread t = new Thread(new ThreadStart(Run));
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Name = ToString();
            t.Start();
        }

        //==========================================================
        public void StartAndWait() {
            // Reset first so that a signal left from an earlier run cannot release the wait before
            // this run finishes.
            this.done.Reset();
            Start();
            this.done.WaitOne();
        }

        private ManualResetEvent done = new ManualResetEvent(false);

        //==========================================================
        private void Run() {
            try {
                DoWork();
            }
            catch (Exception) {
                // Unless rethrow is requested, a failed DoWork gets one more attempt after a
                // one-second pause, and any failure of that attempt is dropped.
                if (rethrowOnFailure) throw;
                try {
                    Thread.Sleep(1000);
                    DoWork();
                }
                catch {
                }
            }
            finally {
                this.done.Set();
            }
        }

        protected abstract void DoWork();

        //==========================================================
        public bool RethrowOnFailure {
            get { return rethrowOnFailure; }
            set { rethrowOnFailure = value; }
        }
    }
}
