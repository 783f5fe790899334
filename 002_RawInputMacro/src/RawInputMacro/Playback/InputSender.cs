/*
 * Sends recorded input back through SendInput, one INPUT per call so each lands at its own time.
 * It remembers the keys and mouse buttons it holds down, so a stopped or switched macro can let
 * them go.
 */
using System.Runtime.InteropServices;
using RawInputMacro.Core;

namespace RawInputMacro.Playback;

public sealed class InputSender
{
    // RAWMOUSE button flags come in down/up pairs in this order; wheel flags follow them.
    private static readonly MouseButtons[] RawButtons =
        { MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle, MouseButtons.XButton1, MouseButtons.XButton2 };
    private const ushort RI_MOUSE_WHEEL = 0x0400;
    private const ushort RI_MOUSE_HWHEEL = 0x0800;

    private readonly HashSet<(ushort VirtualKey, ushort ScanCode, bool IsExtended, bool ByScanCode)> _pressedKeys = new();
    private readonly HashSet<MouseButtons> _pressedButtons = new();

    /// <summary>With useScanCodes the key goes by its scan code alone, as games read it.</summary>
    public void SendKeyboardEvent(KeyboardEvent keyboardEvent, bool useScanCodes)
    {
        var key = (keyboardEvent.VirtualKey, keyboardEvent.ScanCode, keyboardEvent.IsExtended, useScanCodes);
        if (keyboardEvent.IsKeyUp) _pressedKeys.Remove(key);
        else _pressedKeys.Add(key);
        SendKey(key, keyboardEvent.IsKeyUp);
    }

    /// <summary>Screen pixels, scaled to the 0..65535 range of the whole virtual desktop.</summary>
    public void SendMouseMoveAbsolute(int x, int y)
    {
        Rectangle desktop = SystemInformation.VirtualScreen;
        int dx = (int)Math.Round((x - desktop.Left) * 65535.0 / Math.Max(desktop.Width - 1, 1));
        int dy = (int)Math.Round((y - desktop.Top) * 65535.0 / Math.Max(desktop.Height - 1, 1));
        SendMouse(dx, dy, 0, NativeMethods.MOUSEEVENTF_MOVE | NativeMethods.MOUSEEVENTF_ABSOLUTE | NativeMethods.MOUSEEVENTF_VIRTUALDESK);
    }

    /// <summary>The report's motion as a relative move, then its button changes, then its wheel.</summary>
    public void SendRawMouseReport(RawMouseReportEvent report)
    {
        if (report.DeltaX != 0 || report.DeltaY != 0)
            SendMouse(report.DeltaX, report.DeltaY, 0, NativeMethods.MOUSEEVENTF_MOVE);
        for (int bit = 0; bit < RawButtons.Length * 2; bit++)
        {
            if ((report.ButtonFlags & (1 << bit)) != 0) SendMouseButton(RawButtons[bit / 2], bit % 2 == 1);
        }
        if ((report.ButtonFlags & RI_MOUSE_WHEEL) != 0) SendMouseWheel(report.ButtonData, false);
        if ((report.ButtonFlags & RI_MOUSE_HWHEEL) != 0) SendMouseWheel(report.ButtonData, true);
    }

    public void SendMouseButton(MouseButtons button, bool isUp)
    {
        if (isUp) _pressedButtons.Remove(button);
        else _pressedButtons.Add(button);
        (uint down, uint up, uint data) = button switch
        {
            MouseButtons.Right => (NativeMethods.MOUSEEVENTF_RIGHTDOWN, NativeMethods.MOUSEEVENTF_RIGHTUP, 0u),
            MouseButtons.Middle => (NativeMethods.MOUSEEVENTF_MIDDLEDOWN, NativeMethods.MOUSEEVENTF_MIDDLEUP, 0u),
            MouseButtons.XButton1 => (NativeMethods.MOUSEEVENTF_XDOWN, NativeMethods.MOUSEEVENTF_XUP, 1u),
            MouseButtons.XButton2 => (NativeMethods.MOUSEEVENTF_XDOWN, NativeMethods.MOUSEEVENTF_XUP, 2u),
            _ => (NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_LEFTUP, 0u),
        };
        SendMouse(0, 0, data, isUp ? up : down);
    }

    /// <summary>delta in WHEEL_DELTA units (120 a notch), positive away from the user or to the right.</summary>
    public void SendMouseWheel(int delta, bool isHorizontal)
    {
        SendMouse(0, 0, unchecked((uint)delta), isHorizontal ? NativeMethods.MOUSEEVENTF_HWHEEL : NativeMethods.MOUSEEVENTF_WHEEL);
    }

    /// <summary>Lets go of every key and mouse button a sent event left down.</summary>
    public void ReleaseAllPressedInputs()
    {
        foreach (var key in _pressedKeys.ToList()) SendKey(key, true);
        _pressedKeys.Clear();
        ResetMotionState();
    }

    /// <summary>
    /// Lets go of the mouse buttons held down, so the next moves do not carry on a drag that an
    /// earlier pass or a called macro began.
    /// </summary>
    public void ResetMotionState()
    {
        foreach (var button in _pressedButtons.ToList()) SendMouseButton(button, true);
    }

    private static void SendKey((ushort VirtualKey, ushort ScanCode, bool IsExtended, bool ByScanCode) key, bool isUp)
    {
        uint flags = (isUp ? NativeMethods.KEYEVENTF_KEYUP : 0)
            | (key.IsExtended ? NativeMethods.KEYEVENTF_EXTENDEDKEY : 0)
            | (key.ByScanCode ? NativeMethods.KEYEVENTF_SCANCODE : 0);
        var input = new NativeMethods.INPUT { type = NativeMethods.INPUT_KEYBOARD };
        input.u.ki = new NativeMethods.KEYBDINPUT { wVk = key.ByScanCode ? (ushort)0 : key.VirtualKey, wScan = key.ScanCode, dwFlags = flags };
        Send(input);
    }

    private static void SendMouse(int dx, int dy, uint data, uint flags)
    {
        var input = new NativeMethods.INPUT { type = NativeMethods.INPUT_MOUSE };
        input.u.mi = new NativeMethods.MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags };
        Send(input);
    }

    private static void Send(NativeMethods.INPUT input)
    {
        NativeMethods.SendInput(1, new[] { input }, Marshal.SizeOf<NativeMethods.INPUT>());
    }
}
