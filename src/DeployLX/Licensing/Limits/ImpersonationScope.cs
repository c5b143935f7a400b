/*
 * Holds a Windows impersonation context and undoes it on Dispose when one was set, so wrapping it
 * in a using block ends the impersonation on exit.
 */
using System;
using System.Security.Principal;

namespace DeployLX.Licensing.Limits
{
    internal sealed class ImpersonationScope : IDisposable
    {
        public WindowsImpersonationContext impersonationContext;

        public void Dispose()
        {
            if (impersonationContext != null)
                impersonationContext.Undo();
            GC.SuppressFinalize(this);
        }
        public bool IsImpersonating { get { return impersonationContext != null; } }
    }
}
