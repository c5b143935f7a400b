using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
  /// <summary>
  /// Provider of functions for writing information to the log
  /// </summary>
  public class PriradorTraceProvider
  {
    /// <summary>
    /// Save the trace messages service
    /// </summary>
    /// <param name="message">Text of message that will be stored</param>
    internal static void LogTrace(string message)
    {
      // SPDiagnosticsService.Local can be null when no diagnostics service is available, for
      // example off a farm server. In that case the message is dropped and nothing is thrown.
      var localService = SPDiagnosticsService.Local;
      if (localService != null)
      {
        // The category and severity are built again on every call. Event ID 1 and the Monitorable
        // level apply to every message this provider writes.
        localService.WriteTrace(1U, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information),
          TraceSeverity.Monitorable, message);
      }
    }
  }
}
