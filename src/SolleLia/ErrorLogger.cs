using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SolleLia
{
    /// <summary>
    /// handles exceptions
    /// </summary>
    internal static class ErrorLogger
    {
        /// <summary>
        /// logs the message.
        /// </summary>
        /// <param name="message">The message.</param>
        internal static void LogElevated(string message)
        {
            // Runs elevated so that callers without rights to the diagnostics service can still
            // log.
            SPSecurity.RunWithElevatedPrivileges(delegate() 
            { 
                SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
                // When no local diagnostics service is available, the message is dropped without
                // any error.
                if (diagSvc != null)
                {
                    SPDiagnosticsCategory diagCat = new SPDiagnosticsCategory("SolleLia", TraceSeverity.Monitorable, EventSeverity.Information);
                    diagSvc.WriteTrace(1, diagCat, TraceSeverity.Monitorable, "PriradorLog: " + message);
                }
            });
        }

        /// <summary>
        /// logs the exception with a stack.
        /// </summary>
        /// <param name="x">The exception</param>
        internal static void LogException(System.Exception x)
        {
            // ToString includes the type, the message, inner exceptions and the stack trace.
            LogElevated(x.ToString());
        }
    }
}
