using System.Windows.Controls;

namespace VPN.UI;

/// <summary>
/// The small busy mark that the screens show inside their buttons while a call runs.
/// </summary>
public class LoadingIndicator : ProgressBar
{
    public LoadingIndicator()
    {
        IsIndeterminate = true;
        Width = 48;
        Height = 6;
    }
}
