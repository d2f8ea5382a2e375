/*
 * The tray icon of the launcher. Closing the window hides it to the tray unless Exiting is set;
 * the icon's menu restores the window or exits through the given action.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Forms = System.Windows.Forms;

namespace IxsaTra.Launcher.Desktop;

public sealed class LauncherTray : IDisposable
{
    private readonly Window window;
    private readonly Forms.NotifyIcon icon;
    public bool Exiting { get; set; }
    public LauncherTray(Window window, Action exit)
    {
        this.window = window;
        icon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "IxsaTra", Visible = true, ContextMenuStrip = new Forms.ContextMenuStrip() };
        icon.ContextMenuStrip.Items.Add("Открыть", null, (_, _) => Restore());
        icon.ContextMenuStrip.Items.Add("Выход", null, (_, _) => exit());
        icon.DoubleClick += (_, _) => Restore();
        window.Closing += Hide;
    }
    public void Restore()
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
    private void Hide(object? sender, CancelEventArgs e)
    {
        if (Exiting) return;
        e.Cancel = true; window.Hide();
    }
    public void Dispose() { window.Closing -= Hide; icon.Visible = false; icon.Dispose(); }
}
