using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace UsageGlance
{
    /// <summary>
    /// The few window operations WPF has no direct call for: the caption double-click, the work
    /// area of the monitor the window is on, and moving and sizing in one step.
    /// </summary>
    internal static class NativeWindow
    {
        private const int WM_NCLBUTTONDBLCLK = 0x00A3, HTCAPTION = 2;
        private const uint MONITOR_DEFAULTTONEAREST = 2, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

        public static void Attach(Window window, Action toggleFullScreen)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            // A caption double-click would otherwise maximise, which the controller undoes at once;
            // handling it here makes the header toggle fill-screen instead.
            source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WM_NCLBUTTONDBLCLK && wParam.ToInt64() == HTCAPTION) { toggleFullScreen(); handled = true; }
                return IntPtr.Zero;
            });
        }

        public static Rect WorkArea(Window window)
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            GetMonitorInfo(MonitorFromWindow(new WindowInteropHelper(window).Handle, MONITOR_DEFAULTTONEAREST), ref info);
            // The monitor reports device pixels; the controller compares the result with
            // Window.Left and Window.Width, which are in WPF units.
            var fromDevice = PresentationSource.FromVisual(window).CompositionTarget.TransformFromDevice;
            return new Rect(fromDevice.Transform(new Point(info.Work.Left, info.Work.Top)), fromDevice.Transform(new Point(info.Work.Right, info.Work.Bottom)));
        }

        public static void SetBounds(Window window, Rect bounds)
        {
            // One SetWindowPos moves and sizes together, so the window never shows a half-applied
            // preset; WPF picks up the new bounds from the resulting window messages.
            var toDevice = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
            var topLeft = toDevice.Transform(bounds.TopLeft);
            var bottomRight = toDevice.Transform(bounds.BottomRight);
            SetWindowPos(new WindowInteropHelper(window).Handle, IntPtr.Zero, (int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
                (int)Math.Round(bottomRight.X - topLeft.X), (int)Math.Round(bottomRight.Y - topLeft.Y), SWP_NOZORDER | SWP_NOACTIVATE);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceRect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo { public int Size; public DeviceRect Monitor; public DeviceRect Work; public uint Flags; }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
    }
}
