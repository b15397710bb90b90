using System;
using System.Threading.Tasks;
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

    /// <summary>
    /// Runs the action and captures its failure instead of throwing it.
    /// </summary>
    internal static void Capture(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            CaptureException(ex);
        }
    }

    /// <summary>
    /// Runs the call and captures its failure instead of throwing it.
    /// </summary>
    internal static async Task CaptureAsync(Func<Task> call)
    {
        try
        {
            await call();
        }
        catch (Exception ex)
        {
            CaptureException(ex);
        }
    }

    static void AddExtra(Scope scope, object extra)
    {
        foreach (var property in extra.GetType().GetProperties())
        {
            scope.SetExtra(property.Name, property.GetValue(extra));
        }
    }
}
