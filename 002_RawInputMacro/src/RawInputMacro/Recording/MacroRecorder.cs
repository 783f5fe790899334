/*
 * Records keyboard and mouse input through Windows' low-level hooks. The keyboard always comes
 * from the WH_KEYBOARD_LL hook; the mouse comes from the WH_MOUSE_LL hook as screen positions
 * (Absolute) or from raw input as device reports (RawRelative). The hooks may call back on any
 * thread, so the event list is only touched under the lock. Event times are ms from Start.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RawInputMacro.Core;

namespace RawInputMacro.Recording;

public sealed class MacroRecorder : IDisposable
{
    private readonly object _gate = new();
    private readonly List<MacroEvent> _events = new();
    private readonly Stopwatch _clock = new();
    // Held in fields so the delegates outlive the native hooks that call them.
    private readonly NativeMethods.LowLevelHookProc _keyboardProc;
    private readonly NativeMethods.LowLevelHookProc _mouseProc;
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;
    private RawInputMouseCapture? _rawCapture;
    private MouseCaptureMode _takeMode;
    private bool _recording;

    public MacroRecorder()
    {
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
    }

    /// <summary>Virtual keys left out of recordings (the hotkeys).</summary>
    public HashSet<ushort> IgnoredVirtualKeys { get; } = new();

    /// <summary>Read by Start; a running take keeps the mode it started with.</summary>
    public MouseCaptureMode MouseMode { get; set; }

    public bool IsRecording
    {
        get { lock (_gate) return _recording; }
    }

    public int EventCount
    {
        get { lock (_gate) return _events.Count; }
    }

    /// <summary>
    /// Throws Win32Exception when Windows refuses a hook or the raw input registration; nothing
    /// stays installed then.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_recording) return;
            _events.Clear();
            _takeMode = MouseMode;
            _clock.Restart();
            _recording = true;
        }
        try
        {
            _keyboardHook = InstallHook(NativeMethods.WH_KEYBOARD_LL, _keyboardProc);
            if (_takeMode == MouseCaptureMode.RawRelative)
                _rawCapture = new RawInputMouseCapture(Add);
            else
                _mouseHook = InstallHook(NativeMethods.WH_MOUSE_LL, _mouseProc);
        }
        catch
        {
            lock (_gate)
            {
                _recording = false;
                _events.Clear();
            }
            Uninstall();
            throw;
        }
    }

    /// <summary>Ends the take and returns what it captured.</summary>
    public RecordedSequence Stop()
    {
        RecordedSequence sequence;
        lock (_gate)
        {
            _recording = false;
            sequence = new RecordedSequence(new List<MacroEvent>(_events), _takeMode, _clock.Elapsed.TotalMilliseconds);
            _events.Clear();
        }
        Uninstall();
        return sequence;
    }

    public void Dispose()
    {
        lock (_gate) _recording = false;
        Uninstall();
    }

    private static IntPtr InstallHook(int kind, NativeMethods.LowLevelHookProc proc)
    {
        IntPtr hook = NativeMethods.SetWindowsHookEx(kind, proc, Marshal.GetHINSTANCE(typeof(MacroRecorder).Module), 0);
        if (hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        return hook;
    }

    private void Uninstall()
    {
        if (_keyboardHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = IntPtr.Zero;
        _mouseHook = IntPtr.Zero;
        _rawCapture?.Dispose();
        _rawCapture = null;
    }

    private void Add(MacroEvent macroEvent)
    {
        lock (_gate)
        {
            if (!_recording) return;
            macroEvent.TimeMs = _clock.Elapsed.TotalMilliseconds;
            _events.Add(macroEvent);
        }
    }

    private IntPtr OnKeyboard(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            if (!IgnoredVirtualKeys.Contains((ushort)data.vkCode))
            {
                Add(new KeyboardEvent
                {
                    VirtualKey = (ushort)data.vkCode,
                    ScanCode = (ushort)data.scanCode,
                    IsExtended = (data.flags & NativeMethods.LLKHF_EXTENDED) != 0,
                    IsKeyUp = (data.flags & NativeMethods.LLKHF_UP) != 0,
                });
            }
        }
        return NativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
            // The high word of mouseData holds the wheel delta or which X button it was.
            short high = (short)(data.mouseData >> 16);
            MacroEvent? macroEvent = (int)wParam switch
            {
                NativeMethods.WM_MOUSEMOVE => new MouseMoveAbsoluteEvent { X = data.x, Y = data.y },
                NativeMethods.WM_LBUTTONDOWN => Button(data, MouseButtons.Left, false),
                NativeMethods.WM_LBUTTONUP => Button(data, MouseButtons.Left, true),
                NativeMethods.WM_RBUTTONDOWN => Button(data, MouseButtons.Right, false),
                NativeMethods.WM_RBUTTONUP => Button(data, MouseButtons.Right, true),
                NativeMethods.WM_MBUTTONDOWN => Button(data, MouseButtons.Middle, false),
                NativeMethods.WM_MBUTTONUP => Button(data, MouseButtons.Middle, true),
                NativeMethods.WM_XBUTTONDOWN => Button(data, high == 2 ? MouseButtons.XButton2 : MouseButtons.XButton1, false),
                NativeMethods.WM_XBUTTONUP => Button(data, high == 2 ? MouseButtons.XButton2 : MouseButtons.XButton1, true),
                NativeMethods.WM_MOUSEWHEEL => new MouseWheelEvent { X = data.x, Y = data.y, Delta = high },
                NativeMethods.WM_MOUSEHWHEEL => new MouseWheelEvent { X = data.x, Y = data.y, Delta = high, IsHorizontal = true },
                _ => null,
            };
            if (macroEvent is not null) Add(macroEvent);
        }
        return NativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private static MouseButtonEvent Button(NativeMethods.MSLLHOOKSTRUCT data, MouseButtons button, bool isUp) =>
        new() { X = data.x, Y = data.y, Button = button, IsButtonUp = isUp };
}
