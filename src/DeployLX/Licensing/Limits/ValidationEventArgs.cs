/*
 * Event data for a validation step: carries the license, context and validation record read-only,
 * plus an IsAccepted flag that handlers may set and the raiser can read back afterwards.
 */
using System;

namespace DeployLX.Licensing.Limits
{
    internal class ValidationEventArgs : EventArgs
    {
        private SecureLicense license;
        private SecureLicenseContext context;
        private ValidationRecord record;
        private bool isAccepted;

        //=====================================================
        public ValidationEventArgs(SecureLicense License, SecureLicenseContext Context, ValidationRecord Record) {
            this.context = Context;
            this.license = License;
            this.record = Record;
        }

        //=====================================================
        public ValidationEventArgs(SecureLicenseContext Context) {
            this.context = Context;
        }

        //=====================================================
        public SecureLicense License {
            get { return license; }
        }

        //=====================================================
        public SecureLicenseContext Context {
            get { return context; }
        }

        //=====================================================
        public ValidationRecord Record {
            get { return record; }
        }

        //=====================================================
        public bool IsAccepted {
            get { return isAccepted; }
            set { isAccepted = value; }
        }
    }
}
