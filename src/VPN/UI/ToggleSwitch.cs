using System;
using System.Windows.Controls;

namespace VPN.UI;

/// <summary>
/// An on/off switch. Switched is raised when the user flips it, not when code sets IsOn.
/// </summary>
public class ToggleSwitch : CheckBox
{
    public bool IsOn
    {
        get => IsChecked == true;
        set => IsChecked = value;
    }

    public event EventHandler Switched;

    protected override void OnToggle()
    {
        base.OnToggle();
        Switched?.Invoke(this, EventArgs.Empty);
    }
}
