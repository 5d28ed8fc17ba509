using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

using PHP.VisualStudio.PhalangerLanguageService;

/// <summary>
/// Provides methods for handling recoverable errors which are not exceptional.
/// </summary>
internal static class ActivityLog
{
    /// <summary>
    /// Well, usable <see cref="IVsActivityLog"/>.
    /// </summary>
    static IVsActivityLog log;

    /// <summary>
    /// Logs into VS activity log.
    /// </summary>
    /// <param name="ex">Exception to be logged.</param>
    internal static void LogException(Exception ex)
    {
        if (ex == null) return;   // do nothing

        // Only the message and stack trace are written; inner exceptions are not.
        WriteActivityLog(true, ex.Message + System.Environment.NewLine + ex.StackTrace);
    }

    /// <summary>
    /// Test given reference for being initialized.
    /// If not, throw <see cref="ArgumentNullException"/>.
    /// </summary>
    /// <param name="obj">Object reference to be checked.</param>
    internal static void RequireNotNull(object obj, string str)
    {
        if (obj == null) throw new ArgumentNullException(str);
    }

    /// <summary>
    /// Logs the message into the VS activity log.
    /// </summary>
    /// <param name="error">Whether the message was caused by internal error or not?</param>
    /// <param name="msg">Message to be logged.</param>
    internal static void WriteActivityLog(bool error, string msg)
    {
        // Locking on the type object lets the one-time service lookup and the writes run on one
        // thread at a time.
        lock (typeof(ActivityLog))
        {
            // The lookup is retried on every call until the service is found; while it is missing,
            // messages are dropped.
            log = log ?? (ServiceProvider.GlobalProvider.GetService(typeof(SVsActivityLog)) as IVsActivityLog);
            if (log != null)
            {
                log.LogEntry((uint)(error ? __ACTIVITYLOG_ENTRYTYPE.ALE_ERROR : __ACTIVITYLOG_ENTRYTYPE.ALE_INFORMATION),
                    typeof(PhpLanguage).ToString(),
                    msg);
            }
        }
    }
}
