using System;
using Sentry;

namespace VPN.Core;

/// <summary>
/// Sends exceptions and messages to Sentry (App calls SentrySdk.Init), with the properties of an
/// extra object attached.
/// </summary>
public static class ExceptionManager
{
    public static void CaptureException(Exception ex) => SentrySdk.CaptureException(ex);

    public static void CaptureExceptionWithExtraData(Exception ex, object extra) => SentrySdk.CaptureException(ex, scope => AddExtra(scope, extra));

    public static void CaptureMessage(string text, object extra) => SentrySdk.CaptureMessage(text, scope => AddExtra(scope, extra));

    static void AddExtra(Scope scope, object extra)
    {
        foreach (var property in extra.GetType().GetProperties())
        {
            scope.SetExtra(property.Name, property.GetValue(extra));
        }
    }
}
