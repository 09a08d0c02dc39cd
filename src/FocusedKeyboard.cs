/*
 * Hooks the desktop's keyboard input and, while the active callback returns true, swallows
 * non-injected presses and releases and posts each one to forward as key and release flag on the
 * UI message loop. F11 and Escape are never taken. The captured set remembers swallowed presses,
 * so a matching release arriving after active turns false is swallowed too and the desktop never
 * sees an unpaired release. Dispose unhooks and clears the set, and already queued forwards check
 * the hook and do nothing.
 */
using System.Runtime.InteropServices;

namespace Syrivan.Windows;

internal sealed class FocusedKeyboard : IDisposable
{
    private delegate nint Callback(int code, nint message, nint data);
    /// <summary>
    /// Read from the hook's data pointer; sequential layout makes PtrToStructure fill the fields in
    /// declared order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct KeyboardData
    {
        public uint Key, Scan, Flags, Time;
        public nuint Extra;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int type, Callback callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// Held in a field so the delegate stays alive as long as this object; a collected delegate
    /// would leave native code calling into freed memory.
    /// </summary>
    private readonly Callback callback;
    private readonly Func<bool> active;
    private readonly Action<int, bool> forward;
    private readonly SynchronizationContext context;
    private nint hook;
    /// <summary>
    /// False when SetWindowsHookEx failed or after Dispose.
    /// </summary>
    public bool Installed => hook != 0;
    /// <summary>
    /// Keys whose press was swallowed and not yet released.
    /// </summary>
    private readonly HashSet<int> captured = [];

    public FocusedKeyboard(Func<bool> active, Action<int, bool> forward)
    {
        this.active = active; this.forward = forward; callback = Handle;
        // Forwarding is posted to the WinForms message loop; no protocol work
        // runs inside the native hook callback itself.
        context = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        hook = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0);
    }

    private nint Handle(int code, nint message, nint data)
    {
        try { return HandleCore(code, message, data); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors must never wedge the desktop's keyboard.
            return CallNextHookEx(hook, code, message, data);
        }
    }

    private nint HandleCore(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var input = Marshal.PtrToStructure<KeyboardData>(data);
            // Do not consume injected events.
            var injected = (input.Flags & 0x10) != 0;
            // Any other message type is neither down nor up and passes straight through.
            var down = message is 0x100 or 0x104;
            var up = message is 0x101 or 0x105;
            // F11 and Escape always pass through to the local desktop.
            if (!injected && (down || up) && input.Key is not ((uint)Keys.F11 or (uint)Keys.Escape))
            {
                if (active())
                {
                    // Auto-repeated presses add the same key again, so the set keeps one entry per
                    // held key.
                    if (down) captured.Add((int)input.Key); else captured.Remove((int)input.Key);
                    var key = (int)input.Key;
                    // The key is copied to a local for the closure; the hook check drops forwards
                    // queued before Dispose, and dispatch failures are only logged.
                    context.Post(_ => { try { if (hook != 0) forward(key, up); } catch (Exception ex) when (ex is not OutOfMemoryException) { SessionDiagnostics.Failure("keyboard_dispatch", ex); } }, null);
                    // A nonzero return keeps the event from reaching other hooks and applications.
                    return 1;
                }

                if (up && captured.Remove((int)input.Key))
                    // Consume only an up event whose press was consumed above.
                    // This prevents a stuck modifier or character.
                    return 1;
            }
        }

        return CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        // Zeroing hook also silences forwards still waiting in the posted queue.
        if (hook != 0) { UnhookWindowsHookEx(hook); hook = 0; }
        captured.Clear();
    }
}
