/*
 * Receives the mouse's raw input reports (device motion, buttons and wheel, before Windows moves
 * or clamps the cursor) in a hidden control's window registered with RIDEV_INPUTSINK, so they arrive in the
 * background too. Each WM_INPUT becomes a RawMouseReportEvent handed to the recorder.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using RawInputMacro.Core;

namespace RawInputMacro.Recording;

public sealed class RawInputMouseCapture : IDisposable
{
    private const ushort GenericDesktopPage = 0x01;
    private const ushort MouseUsage = 0x02;
    private const uint RIDEV_REMOVE = 0x00000001;
    private readonly ReportWindow _window;

    /// <summary>Throws Win32Exception when Windows refuses the registration.</summary>
    public RawInputMouseCapture(Action<MacroEvent> received)
    {
        _window = new ReportWindow(received);
        if (!Register(NativeMethods.RIDEV_INPUTSINK, _window.Handle))
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            _window.Dispose();
            throw error;
        }
    }

    public void Dispose()
    {
        Register(RIDEV_REMOVE, IntPtr.Zero);
        _window.Dispose();
    }

    private static bool Register(uint flags, IntPtr target)
    {
        var device = new NativeMethods.RAWINPUTDEVICE { usUsagePage = GenericDesktopPage, usUsage = MouseUsage, dwFlags = flags, hwndTarget = target };
        return NativeMethods.RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<NativeMethods.RAWINPUTDEVICE>());
    }

    private sealed class ReportWindow : Control
    {
        // RAWINPUTHEADER: dwType, dwSize, hDevice, wParam.
        private static readonly uint HeaderSize = (uint)(8 + 2 * IntPtr.Size);
        private readonly Action<MacroEvent> _received;

        public ReportWindow(Action<MacroEvent> received) => _received = received;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_INPUT) Read(m.LParam);
            base.WndProc(ref m);
        }

        private void Read(IntPtr handle)
        {
            uint size = 0;
            NativeMethods.GetRawInputData(handle, NativeMethods.RID_INPUT, IntPtr.Zero, ref size, HeaderSize);
            if (size == 0) return;
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                // dwType 0 is RIM_TYPEMOUSE. RAWMOUSE follows the header: usFlags, usButtonFlags,
                // usButtonData, ulRawButtons, lLastX, lLastY.
                if (NativeMethods.GetRawInputData(handle, NativeMethods.RID_INPUT, buffer, ref size, HeaderSize) != size
                    || Marshal.ReadInt32(buffer) != 0)
                    return;
                int mouse = (int)HeaderSize;
                _received(new RawMouseReportEvent
                {
                    ButtonFlags = (ushort)Marshal.ReadInt16(buffer, mouse + 4),
                    ButtonData = Marshal.ReadInt16(buffer, mouse + 6),
                    DeltaX = Marshal.ReadInt32(buffer, mouse + 12),
                    DeltaY = Marshal.ReadInt32(buffer, mouse + 16),
                });
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
