/*
 * Reports a licence action that was cut short, by the window going away under it or by an error
 * nothing else caught, to the trace listeners.
 */
using System;
using System.Diagnostics;

internal static class LicenceConcurrency
{
    internal static void NotifyObjectDisposed(ObjectDisposedException e)
    {
        Trace.TraceWarning("Licence action interrupted: " + (e == null ? "disposed" : e.ObjectName));
    }

    internal static void NotifyUnexpected(Exception e)
    {
        Trace.TraceWarning("Licence action failed: " + (e == null ? "unknown" : e.GetType().Name + ": " + e.Message));
    }
}
