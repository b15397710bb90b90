using System;
using System.Text.RegularExpressions;

namespace VPN.Core;

public static class InputValidator
{
    static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

    public static bool IsValidEmail(string text) => text != null && Email.IsMatch(text);
}

public static class DateHelper
{
    /// <summary>
    /// "HH:mm:ss" of end (now when null) less start, the hours going on past 24; "00:00:00"
    /// without a start.
    /// </summary>
    public static string FormatDatesDifference(DateTime? start, DateTime? end)
    {
        if (start == null)
        {
            return "00:00:00";
        }

        var difference = (end ?? DateTime.Now) - start.Value;
        return $"{(int)difference.TotalHours:00}:{difference.Minutes:00}:{difference.Seconds:00}";
    }
}
