/*
 * Registers system-wide Ctrl hotkeys on a hidden message-only window and runs the matching command
 * when one is pressed. Five configured key names map by position to hotkey ids 1 to 5 and to the
 * commands given to the constructor. Apply and Restore re-register a whole set and collect every
 * invalid, duplicate or taken key into one exception. Apply also tries to put the previous set
 * back when the new one fails. SetSuspended unregisters everything and later restores the last
 * set, and presses are ignored while suspended.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using VelleTix.utils;

namespace VelleTix.Windows.Runtime;

internal sealed class GlobalHotkeys : IDisposable
{
    /// <summary>
    /// Order matters: position i becomes hotkey id i+1 and runs commands[i].
    /// </summary>
    private static readonly ReadOnlyCollection<string> Settings = Array.AsReadOnly(new[]
    {
        "shortcutKey", "recallKey", "previousImageKey", "nextImageKey", "latestNoteKey"
    });
    /// <summary>
    /// MOD_CONTROL plus MOD_NOREPEAT: every hotkey is Ctrl plus one key, and holding the key sends
    /// no repeated presses.
    /// </summary>
    private const uint ControlNoRepeat = 0x0002 | 0x4000;
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr handle, int id);
    /// <summary>
    /// ParentWindow -3 is HWND_MESSAGE, which gives a message-only window whose handle receives
    /// WM_HOTKEY.
    /// </summary>
    private readonly HwndSource sink = new(new HwndSourceParameters("VelleTix Hotkeys")
    { ParentWindow = new IntPtr(-3) });
    private readonly Action[] commands;
    /// <summary>
    /// Only ids that registered successfully, so Unregister and Receive touch only hotkeys that
    /// actually took.
    /// </summary>
    private readonly List<int> active = [];
    /// <summary>
    /// Last requested set, kept even when some keys failed, so that SetSuspended(false) can
    /// register it again.
    /// </summary>
    private Dictionary<string, string>? current;
    private bool suspended;

    internal GlobalHotkeys(params Action[] commands)
    {
        this.commands = commands;
        sink.AddHook(Receive);
    }

    internal static Dictionary<string, string> Read()
    {
        var keys = new Dictionary<string, string>();
        foreach (var setting in Settings) keys[setting] = InitConfig.GetConfigValue(setting);
        return keys;
    }

    /// <summary>
    /// On failure, whatever part of the new set registered is removed and the previous set is
    /// registered again, with its own failures only logged. The original error is then rethrown.
    /// </summary>
    internal void Apply(Dictionary<string, string> keys)
    {
        var previous = current;
        try { Restore(keys); }
        catch
        {
            Unregister();
            current = previous;
            if (previous != null) Program.LogError(RegisterAvailable(previous));
            throw;
        }
    }

    /// <summary>
    /// Unlike Apply, a failure leaves this set's working keys registered and current pointing at
    /// it, then throws; it also clears suspension.
    /// </summary>
    internal void Restore(Dictionary<string, string> keys)
    {
        Unregister();
        suspended = false;
        current = keys;
        var failure = RegisterAvailable(keys);
        if (failure != null)
            throw failure;
    }

    internal void SetSuspended(bool value)
    {
        if (value == suspended) return;
        suspended = value;
        if (value) Unregister();
        else if (current != null) Restore(current);
    }

    /// <summary>
    /// Reports all problems together rather than stopping at the first. For example, if recallKey
    /// and nextImageKey are both "F2", id 2 registers and id 4 fails as a duplicate. Keys.None
    /// leaves a slot unassigned without error, and names parse case-insensitively.
    /// </summary>
    private InvalidOperationException? RegisterAvailable(Dictionary<string, string> keys)
    {
        var used = new HashSet<System.Windows.Forms.Keys>();
        var failures = new List<string>();
        for (var index = 0; index < Settings.Count; index++)
        {
            if (!keys.TryGetValue(Settings[index], out var name) ||
                !Enum.TryParse(name, true, out System.Windows.Forms.Keys key))
            {
                failures.Add("快捷键无效。");
                continue;
            }
            if (key == System.Windows.Forms.Keys.None) continue;
            // Modifier bits are rejected because Ctrl comes from ControlNoRepeat; used catches two
            // settings that name the same key.
            if ((key & System.Windows.Forms.Keys.Modifiers) != 0 || !used.Add(key))
            {
                failures.Add("快捷键重复或包含额外修饰键。");
                continue;
            }
            if (!RegisterHotKey(sink.Handle, index + 1, ControlNoRepeat, (uint)key))
            {
                failures.Add($"Ctrl + {key} 已被占用。");
                continue;
            }
            active.Add(index + 1);
        }
        return failures.Count == 0 ? null
            : new InvalidOperationException(string.Join(Environment.NewLine, failures));
    }

    private void Unregister()
    {
        foreach (var id in active) UnregisterHotKey(sink.Handle, id);
        active.Clear();
    }

    private IntPtr Receive(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int hotKeyMessage = 0x0312;
        if (message != hotKeyMessage) return IntPtr.Zero;
        // wParam carries the id passed to RegisterHotKey.
        var id = wParam.ToInt32();
        if (!suspended && id >= 1 && id <= commands.Length && active.Contains(id))
        {
            // Runs the command outside the window procedure; suspension and disposal are checked
            // again when it runs, because either may change in between.
            sink.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!suspended && !sink.IsDisposed)
                    commands[id - 1]();
            }));
        }
        // Every WM_HOTKEY is marked handled, including ignored ones.
        handled = true;
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        Unregister();
        sink.RemoveHook(Receive);
        sink.Dispose();
    }
}
