// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which NuGet doesn't serve here: only what App
// uses. The tray icon itself is Windows Forms' NotifyIcon; a double-click on it raises
// TrayMouseDoubleClick and a right-click opens the ContextMenu.
using System;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : FrameworkElement, IDisposable
{
    public static readonly RoutedEvent TrayMouseDoubleClickEvent =
        EventManager.RegisterRoutedEvent(nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

    readonly System.Windows.Forms.NotifyIcon notifyIcon;

    public event RoutedEventHandler TrayMouseDoubleClick
    {
        add => AddHandler(TrayMouseDoubleClickEvent, value);
        remove => RemoveHandler(TrayMouseDoubleClickEvent, value);
    }

    public TaskbarIcon()
    {
        notifyIcon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };
        notifyIcon.DoubleClick += (sender, e) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
        notifyIcon.MouseUp += (sender, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right && ContextMenu != null)
            {
                ContextMenu.IsOpen = true;
            }
        };
    }

    public void Dispose()
    {
        notifyIcon.Dispose();
    }
}
