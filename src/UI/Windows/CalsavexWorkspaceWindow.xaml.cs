/*
 * Hosts a NorviLineoPanel in a WPF window whose title bar is drawn by the window itself, and
 * attaches the window to Rhino's main window when Rhino provides a handle. Header clicks drag the
 * window or toggle maximize on double-click, and the header buttons minimize, maximize or close
 * it. RestoreAndActivate brings an existing instance back to the foreground.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Rhino;
using NorviLin.UI.Panels;

namespace NorviLin.UI.Windows;

public partial class CalsavexWorkspaceWindow : Window
{
    public NorviLineoPanel Workspace { get; }

    public CalsavexWorkspaceWindow(NorviLineoPanel workspace)
    {
        Workspace = workspace;
        InitializeComponent();
        WorkspaceHost.Content = workspace;

        // A zero handle means Rhino has no main window to attach to, so the window is left without
        // an owner.
        var rhinoMainWindow = RhinoApp.MainWindowHandle();
        if (rhinoMainWindow != nint.Zero)
        {
            try
            {
                // Owner is set through the native handle because Rhino's main window is not a WPF
                // Window; if this throws, the window still opens, just unowned.
                new WindowInteropHelper(this).Owner = rhinoMainWindow;
            }
            catch
            {
                ;
            }
        }
    }

    public void RestoreAndActivate()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Setting Topmost on and then off again lifts the window above other windows without
        // leaving it pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    public void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside a header button, or inside any element within one, are left to that button
        // so they don't start a drag.
        if (FindParent<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        // Dragging is only allowed in the Normal state, and DragMove throws if the button was
        // already released, so that exception is discarded.
        if (e.LeftButton == MouseButtonState.Pressed && WindowState == WindowState.Normal)
        {
            try
            {
                DragMove();
            }
            catch
            {
                ;
            }
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The walk checks the starting element itself and then each visual parent in turn; a null
    /// start returns null at once.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T match)
            {
                return match;
            }

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
