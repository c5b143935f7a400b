/*
 * Event data pairing a license context with a limit; both are plain settable fields, null until
 * assigned, and the parameterless constructor leaves them for the raiser to fill in.
 */
using System;

namespace DeployLX.Licensing.Limits {
    internal class LimitEventArgs : EventArgs {
        private SecureLicenseContext context;
        private Limit limit;

        //=====================================================
        public LimitEventArgs() { }

        //=====================================================
        public SecureLicenseContext Context {
            get { return context; }
            set { context = value; }
        }

        //=====================================================
        public DeployLX.Licensing.Limits.Limit Limit {
            get { return limit; }
            set { limit = value; }
        }
    }
}
