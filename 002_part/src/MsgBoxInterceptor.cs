using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// While it lives, answers every message box this process shows with the box's default button
/// (Yes or OK, as Enter would) and keeps "caption: text" of each in Captured, so an unattended run
/// never blocks on one. A background thread looks for the boxes every 100 ms. Windows only
/// (user32).
/// </summary>
public sealed class MsgBoxInterceptor : IDisposable
{
    private const uint WM_COMMAND = 0x0111;
    private const uint DM_GETDEFID = 0x0400;
    private const int DC_HASDEFID = 0x534B;
    private const int IDOK = 1;
    // The static control that holds a message box's text.
    private const int IDTEXT = 0xFFFF;

    private readonly Thread _watcher;
    private readonly HashSet<IntPtr> _answered = new HashSet<IntPtr>();
    private volatile bool _stopped;

    /// <summary>Writers lock the list itself; readers do the same.</summary>
    public List<string> Captured { get; } = new List<string>();

    public MsgBoxInterceptor()
    {
        _watcher = new Thread(Watch) { IsBackground = true, Name = "MsgBoxInterceptor" };
        _watcher.Start();
    }

    public void Dispose()
    {
        _stopped = true;
        _watcher.Join(1000);
    }

    private void Watch()
    {
        uint processId = (uint)Process.GetCurrentProcess().Id;
        while (!_stopped)
        {
            var boxes = new List<IntPtr>();
            EnumWindows((hwnd, lParam) =>
            {
                uint owner;
                GetWindowThreadProcessId(hwnd, out owner);
                // A dialog of this process with a message-box text control is a message box.
                if (owner == processId && IsWindowVisible(hwnd) && ClassName(hwnd) == "#32770"
                    && GetDlgItem(hwnd, IDTEXT) != IntPtr.Zero && !_answered.Contains(hwnd))
                    boxes.Add(hwnd);
                return true;
            }, IntPtr.Zero);
            foreach (IntPtr box in boxes) Answer(box);
            Thread.Sleep(100);
        }
    }

    private void Answer(IntPtr box)
    {
        _answered.Add(box);
        lock (Captured) Captured.Add(Text(box) + ": " + Text(GetDlgItem(box, IDTEXT)));
        int defId = SendMessage(box, DM_GETDEFID, IntPtr.Zero, IntPtr.Zero).ToInt32();
        int button = (defId >> 16) == DC_HASDEFID ? defId & 0xFFFF : IDOK;
        SendMessage(box, WM_COMMAND, (IntPtr)button, IntPtr.Zero);
    }

    private static string ClassName(IntPtr hwnd)
    {
        var name = new StringBuilder(256);
        GetClassName(hwnd, name, name.Capacity);
        return name.ToString();
    }

    private static string Text(IntPtr hwnd)
    {
        var text = new StringBuilder(GetWindowTextLength(hwnd) + 1);
        GetWindowText(hwnd, text, text.Capacity);
        return text.ToString();
    }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDlgItem(IntPtr dialog, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
}
