using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Blocks input to the application's main window while any registered window
    /// is open, by disabling the main window's HWND with EnableWindow.
    ///
    /// A window registers through MainWindowBlocker.Block before it is shown.
    /// Windows without an owner get the main window as their owner. The main
    /// window itself is never blocked. The block is lifted once the last open
    /// registered window closes.
    /// </summary>
    public static class MainWindowBlocker
    {
        public static void Block(Window window)
        {
            Window main = Application.Current.MainWindow;
            // Nothing to do without a main window, for the main window itself,
            // or for a window that is already registered.
            if (main == null || ReferenceEquals(main, window) || !registered.Add(window))
                return;

            // Windows without an owner are owned by the main window.
            if (window.Owner == null)
                window.Owner = main;

            // Tracks whether this window currently holds one count in openWindows, so release runs
            // at most once per SourceInitialized.
            bool blocking = false;

            // Release the block the first (and only) time the window closes.
            Action release = () =>
            {
                if (!blocking)
                    return;
                blocking = false;

                // Only the close of the last blocking window enables the main window again; with
                // two open windows the first close leaves it disabled.
                if (--openWindows == 0)
                    SetEnabled(main, true);
            };

            // HWND handles only exist once the window is shown, so the block is
            // enabled from SourceInitialized.
            window.SourceInitialized += (s, e) =>
            {
                blocking = true;

                // Only the first blocking window disables the main window; later ones just raise
                // the count.
                if (openWindows++ == 0)
                    SetEnabled(main, false);
            };

            // Release as soon as a close is not cancelled.
            window.Closing += (s, e) =>
            {
                // A cancelled close keeps the window open, so the block stays.
                if (!e.Cancel)
                    release();
            };

            // Release in case Closing did not, and forget the window.
            window.Closed += (s, e) =>
            {
                release();
                // Removing the window lets it register again if it is ever shown anew.
                registered.Remove(window);
            };
        }

        /// <summary>
        /// Centres a loaded window on its owner's on-screen rectangle.
        /// </summary>
        public static void CenterOnOwner(Window window)
        {
            Window owner = window.Owner;
            if (owner == null || !window.IsLoaded)
                return;

            IntPtr ownerHandle = new WindowInteropHelper(owner).Handle;
            PresentationSource source = PresentationSource.FromVisual(owner);
            // Nothing moves if the owner has no handle yet, is not presented, or its rectangle
            // cannot be read.
            if (ownerHandle == IntPtr.Zero || source == null || !GetWindowRect(ownerHandle, out RECT rect))
                return;

            // The HWND's rectangle is in device pixels; convert it into the WPF
            // layout units (DIPs) that Left/Top/ActualWidth/ActualHeight use.
            Matrix fromDevice = source.CompositionTarget.TransformFromDevice;
            Point topLeft = fromDevice.Transform(new Point(rect.Left, rect.Top));
            Point bottomRight = fromDevice.Transform(new Point(rect.Right, rect.Bottom));

            // The midpoint of the owner is (left + right) / 2, less half the window size; an owner
            // spanning 100 to 900 and a window 400 wide gives Left 300.
            window.Left = (topLeft.X + bottomRight.X - window.ActualWidth) / 2;
            window.Top = (topLeft.Y + bottomRight.Y - window.ActualHeight) / 2;
        }

        private static void SetEnabled(Window main, bool enabled)
        {
            IntPtr handle = new WindowInteropHelper(main).Handle;
            // Before the main window has a handle there is nothing to enable or disable.
            if (handle != IntPtr.Zero)
                EnableWindow(handle, enabled);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool enable);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        private static readonly HashSet<Window> registered = new HashSet<Window>();
        private static int openWindows;
    }
}
