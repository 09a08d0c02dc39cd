/*
 * Runs the viewer window of a remote desktop session. It decodes base64 JPEG frames into a picture
 * box shown in zoom, stretch or actual-size mode, and sends pointer, key, display-size, clipboard
 * and end messages back through the injected send delegate. Keys from the form or from a
 * FocusedKeyboard hook pass through ForwardKey, which tracks held keys and turns Ctrl+V into a
 * paste of local text. Every key send is chained on keyQueue so messages leave in order.
 * Display-size requests are debounced and carry the monitor and desktop version taken from the
 * latest DesktopInfo.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Syrivan.Protocol;

namespace Syrivan.Windows;

internal sealed partial class RemoteSessionForm : Form
{
    /// <summary>
    /// ViewerFocused uses this to require that the operating system's foreground window is this
    /// form, not only that it is active within the process.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    /// <summary>
    /// Picture box made selectable with a tab stop so it can hold keyboard focus, which the
    /// screen.Focused checks for key forwarding rely on.
    /// </summary>
    private sealed class RemoteScreen : PictureBox
    {
        public RemoteScreen()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
    }
    private readonly string sessionId;
    private readonly Func<Message, Task> send;
    private readonly PictureBox screen;
    private readonly Panel viewport;
    private readonly Label state;
    private readonly ComboBox viewMode;
    private readonly ComboBox monitorPicker;
    private readonly FlowLayoutPanel secondary;
    private readonly Button full;
    private readonly Button more;
    private readonly List<Control> fullScreenHidden;
    private readonly SupportFileSender transfer;
    /// <summary>
    /// Starts as "all" and keeps its value across DesktopInfo refreshes while that monitor id is
    /// still listed.
    /// </summary>
    private string selectedMonitor = "all";
    /// <summary>
    /// desktopVersion comes from DesktopInfo and goes into display requests. frameVersion and
    /// frameMonitor come from the last frame and go into pointer messages, so coordinates stay tied
    /// to the frame they were measured on.
    /// </summary>
    private string? desktopVersion, frameVersion, frameMonitor;
    /// <summary>
    /// updatingMonitors stops MonitorChanged from reacting while the picker list is being rebuilt.
    /// </summary>
    private bool serverClosed, fullScreen, updatingMonitors;
    private Rectangle savedBounds;
    private FormWindowState savedState;
    /// <summary>
    /// Stopwatch timestamp of the last forwarded move, used for the 50 ms throttle in Pointer.
    /// </summary>
    private long lastPointer;
    private CancellationTokenSource? displayDebounce;
    /// <summary>
    /// Until this time, a message shown by Report is not overwritten by the per-frame status line.
    /// </summary>
    private DateTimeOffset noticeUntil;
    private FocusedKeyboard? keyboard;
    /// <summary>
    /// Key codes currently held down as seen by ForwardKey. It detects auto-repeat and held
    /// modifiers.
    /// </summary>
    private readonly HashSet<int> localKeys = [];
    /// <summary>
    /// Tail of the key-send chain. Each QueueKey call awaits the previous tail before running.
    /// </summary>
    private Task keyQueue = Task.CompletedTask;
    /// <summary>
    /// pasteReady and pasteHash exist only while a paste waits for the client to confirm that exact
    /// text.
    /// </summary>
    private TaskCompletionSource? pasteReady;
    private string? pasteHash;
    /// <summary>
    /// When set, replaces ViewerFocused as the focus check in CanDispatch.
    /// </summary>
    private readonly Func<bool>? dispatchFocus;
    private readonly Func<string?>? clipboardText;

    /// <summary>
    /// Rebuilds the monitor picker from the client's report. The previous selection is kept if its
    /// id still exists, otherwise it falls back to "all".
    /// </summary>
    public void DesktopInfo(Message m)
    {
        desktopVersion = m.DesktopVersion;
        updatingMonitors = true;
        monitorPicker.Items.Clear();
        monitorPicker.Items.Add(new MonitorChoice("all", "Todos os monitores"));
        foreach (var monitor in m.Monitors ?? [])
            monitorPicker.Items.Add(new MonitorChoice(monitor.Id, $"{monitor.Name} · {monitor.Width} × {monitor.Height}{(monitor.Primary ? " · principal" : "")}"));
        // MonitorChoice is a record and compares by value, so the fallback "all" instance matches
        // the "all" entry already in Items.
        var selected = monitorPicker.Items.Cast<MonitorChoice>().FirstOrDefault(c => c.Id == selectedMonitor)
            ?? new("all", "Todos os monitores");
        monitorPicker.SelectedItem = selected;
        selectedMonitor = selected.Id;
        updatingMonitors = false;
        // Sends a new display request so the server receives the new desktop version and the
        // possibly reset monitor.
        ScheduleDisplaySize();
    }
    public void HandleTransfer(Message m) => transfer.Receive(m);
    /// <summary>
    /// Can be called from any thread and re-posts itself to the UI thread. BeginInvoke throws
    /// InvalidOperationException when the window handle is missing, and that case is ignored.
    /// </summary>
    public void Report(string text)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(() => Report(text)); }
            catch (InvalidOperationException) { }
            return;
        }
        // Clipboard confirmations are consumed here and never shown to the user.
        if (ClipboardAcknowledged(text)) return;
        // Keeps this message visible for 5 seconds before ShowFrame may replace it with the frame
        // status.
        noticeUntil = DateTimeOffset.UtcNow.AddSeconds(5);
        if (!IsDisposed) state.Text = text;
    }

    private void AddShortcut(string label, params Keys[] keys)
    {
        var button = new Button { Text = label, AutoSize = true };
        button.Click += async (_, _) =>
        {
            try { await SendShortcut(keys.Select(k => (int)k).ToArray()); }
            catch (IOException) { Report("Não foi possível enviar o atalho. Reconecte o atendimento."); }
        };
        secondary.Controls.Add(button);
    }

    /// <summary>
    /// Presses the keys in order, then releases them in reverse order inside finally. A failed
    /// press therefore still sends every release. For Ctrl+Shift+Esc this sends down Ctrl, Shift,
    /// Esc, then up Esc, Shift, Ctrl.
    /// </summary>
    private async Task SendShortcut(IReadOnlyList<int> keys)
    {
        try
        {
            foreach (var key in keys) await send(new Message("key", Action: "down", SessionId: sessionId, KeyCode: key));
        }
        finally
        {
            for (var i = keys.Count - 1; i >= 0; i--)
                await send(new Message("key", Action: "up", SessionId: sessionId, KeyCode: keys[i]));
        }
        // Returns to the UI thread before touching the control, so focus goes back to the remote
        // screen.
        await new UiThread(this);
        screen.Focus();
    }

    private async Task CustomShortcut()
    {
        using var dialog = new Form
        {
            Text = "Enviar combinação ao cliente",
            ClientSize = new(500, 170),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        dialog.Controls.Add(new Label
        {
            Text = "Exemplos: Ctrl+Alt+Shift+F12, Win+R, Alt+F4.\nCtrl+Alt+Del não está disponível neste aplicativo.",
            Bounds = new(20, 12, 460, 40)
        });
        var textBox = new TextBox { Text = "Ctrl+Shift+Esc", Bounds = new(20, 54, 460, 30) };
        dialog.Controls.Add(textBox);
        var sendButton = new Button { Text = "Enviar", DialogResult = DialogResult.OK, Bounds = new(250, 110, 230, 40) };
        dialog.Controls.Add(sendButton);
        dialog.AcceptButton = sendButton;
        // ParseShortcut throws ArgumentException for text it cannot parse, and its message is
        // shown as the status.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            try { await SendShortcut(RemoteInteraction.ParseShortcut(textBox.Text)); }
            catch (ArgumentException ex) { Report(ex.Message); }
            catch (IOException) { Report("Não foi possível enviar o atalho. Reconecte o atendimento."); }
        }
    }

    public void ToggleFullScreen()
    {
        if (!fullScreen)
        {
            // Saves the window's bounds and state so leaving full screen can restore them.
            savedBounds = Bounds;
            savedState = WindowState;
            // Set to Normal first so the explicit screen bounds take effect instead of the
            // maximized size.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
            fullScreen = true;
            secondary.Visible = false;
            full.Text = "Sair da tela cheia (Esc)";
        }
        else
        {
            // Restores the border, then the bounds, then the state, the reverse of the entering
            // steps.
            fullScreen = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = savedBounds;
            WindowState = savedState;
            secondary.Visible = true;
            full.Text = "Tela cheia (F11)";
        }
        foreach (var control in fullScreenHidden) control.Visible = !fullScreen;
        // Widths are in 96-DPI units scaled to the current DPI. At 144 DPI the picker becomes 220
        // × 1.5 = 330 pixels outside full screen.
        monitorPicker.Width = (int)Math.Round((fullScreen ? 140 : 220) * DeviceDpi / 96d);
        viewMode.Width = (int)Math.Round((fullScreen ? 155 : 175) * DeviceDpi / 96d);
        more.Text = fullScreen ? "⋯" : "Atalhos e arquivos";
        ScheduleDisplaySize();
    }

    /// <summary>
    /// Index 2 shows the frame at its actual size inside a scrolling viewport. Index 1 stretches
    /// it, and any other index zooms with the aspect ratio kept.
    /// </summary>
    private void ApplyViewMode()
    {
        if (viewMode.SelectedIndex == 2 && screen.Image is not null)
        {
            screen.Dock = DockStyle.None;
            screen.SizeMode = PictureBoxSizeMode.Normal;
            if (screen.Size != screen.Image.Size)
            {
                screen.Size = screen.Image.Size;
                // AutoScrollPosition returns negative offsets, so placing the resized picture
                // there keeps it aligned with the current scroll.
                screen.Location = viewport.AutoScrollPosition;
            }
            viewport.AutoScrollMinSize = screen.Image.Size;
            return;
        }
        // Resets scrolling so a docked, scaled image does not keep a scroll offset from
        // actual-size mode.
        viewport.AutoScrollPosition = new Point(0, 0);
        viewport.AutoScrollMinSize = Size.Empty;
        screen.Dock = DockStyle.Fill;
        screen.SizeMode = viewMode.SelectedIndex == 1 ? PictureBoxSizeMode.StretchImage : PictureBoxSizeMode.Zoom;
    }

    /// <summary>
    /// Debounces display requests. Each call cancels the pending one, so a burst of resizes within
    /// 220 ms sends only the last size.
    /// </summary>
    private async void ScheduleDisplaySize()
    {
        displayDebounce?.Cancel();
        var current = new CancellationTokenSource();
        displayDebounce = current;
        try
        {
            await Task.Delay(220, current.Token);
            if (IsDisposed || viewport.Width < 1 || viewport.Height < 1) return;
            // Scaled modes request the viewport size clamped to 640×360 through 3840×2160. A
            // 500×300 viewport asks for 640×360. Actual-size mode always asks for 3840×2160.
            var width = viewMode.SelectedIndex == 2 ? 3840 : Math.Clamp(viewport.ClientSize.Width, 640, 3840);
            var height = viewMode.SelectedIndex == 2 ? 2160 : Math.Clamp(viewport.ClientSize.Height, 360, 2160);
            await send(new Message("display", SessionId: sessionId, DisplayWidth: width, DisplayHeight: height,
                Monitor: selectedMonitor, DesktopVersion: desktopVersion));
        }
        catch (OperationCanceledException) { }
        finally
        {
            current.Dispose();
            // Clears the field only if no newer call has already replaced it with its own source.
            if (ReferenceEquals(displayDebounce, current)) displayDebounce = null;
        }
    }

    /// <summary>
    /// Decodes a frame, checks its JPEG dimensions against FrameLimits and the declared size, and
    /// swaps it into the screen.
    /// </summary>
    public void ShowFrame(Message m)
    {
        if (m.Data is null || IsDisposed) return;
        try
        {
            byte[] bytes = Convert.FromBase64String(m.Data);
            if (!FrameLimits.HasAllowedJpegDimensions(bytes, m.Width, m.Height)) throw new InvalidDataException();
            using var stream = new MemoryStream(bytes);
            using var source = Image.FromStream(stream);
            // Copying into a new Bitmap detaches the image from the stream, which Image.FromStream
            // otherwise needs kept open, so the stream can be disposed here.
            var next = new Bitmap(source);
            var previous = screen.Image;
            screen.Image = next;
            // The old image is disposed only after the new one is assigned, so the control never
            // holds a disposed image.
            previous?.Dispose();
            frameVersion = m.DesktopVersion;
            frameMonitor = m.Monitor;
            ApplyViewMode();
            // Leaves the status alone during a file transfer or while a Report message is still
            // within its 5 seconds.
            if (!transfer.Active && DateTimeOffset.UtcNow >= noticeUntil) state.Text = $"Conectado · {next.Width} × {next.Height} · {viewMode.Text} · F11: tela cheia";
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidDataException or ExternalException)
        {
            SessionDiagnostics.Failure("frame_decode", ex);
            Report("Quadro inválido descartado.");
        }
    }
    /// <summary>
    /// serverClosed is set before Close so ViewerClosing does not send "end" back for a session the
    /// server already finished.
    /// </summary>
    public void CloseFromServer(string finalState)
    {
        serverClosed = true;
        Report("Sessão finalizada: " + finalState);
        Close();
    }
    /// <summary>
    /// Converts a mouse event on the screen control into remote coordinates through
    /// RemoteInteraction.Normalize and sends it without waiting.
    /// </summary>
    private void Pointer(string action, Point point, string? button, int? delta)
    {
        var image = screen.Image;
        if (image is null) return;
        if (action == "move")
        {
            var observed = Stopwatch.GetTimestamp();
            // Drops moves that come less than 50 ms after the last forwarded one. Down, up and
            // wheel events are never throttled.
            if (Stopwatch.GetElapsedTime(lastPointer, observed) < TimeSpan.FromMilliseconds(50)) return;
            lastPointer = observed;
        }
        if (!RemoteInteraction.Normalize(point.X, point.Y, image.Width, image.Height, screen.ClientSize.Width,
            screen.ClientSize.Height, viewMode.SelectedIndex == 1, out var x, out var y))
        {
            // A release outside the image sends release_input instead, so the remote side is not
            // left with a button held.
            if (action == "up") _ = send(new Message("release_input", SessionId: sessionId));
            return;
        }
        _ = send(new Message("pointer", SessionId: sessionId, X: x, Y: y, Action: action, Button: button, Delta: delta,
            Monitor: frameMonitor, DesktopVersion: frameVersion));
    }
    private static string? ButtonName(MouseButtons button) => button switch
    {
        MouseButtons.Left => "left",
        MouseButtons.Right => "right",
        MouseButtons.Middle => "middle",
        _ => null
    };

    /// <summary>
    /// All four conditions must hold: the form is open, the session is not closed, the screen has
    /// focus, and this window is both active and in the foreground.
    /// </summary>
    private bool ViewerFocused => !IsDisposed && !serverClosed && ActiveForm == this && screen.Focused &&
        GetForegroundWindow() == Handle;
    private bool CanDispatch => !IsDisposed && !serverClosed && (dispatchFocus?.Invoke() ?? ViewerFocused);

    /// <summary>
    /// Both constructors chain to the three-argument constructor and then store the optional focus
    /// check and clipboard reader.
    /// </summary>
    internal RemoteSessionForm(string session, string clientId, Func<Message, Task> sender, Func<bool> dispatchFocus)
        : this(session, clientId, sender) => this.dispatchFocus = dispatchFocus;

    internal RemoteSessionForm(string session, string clientId, Func<Message, Task> sender, Func<bool> dispatchFocus,
        Func<string?> clipboardText) : this(session, clientId, sender, dispatchFocus) => this.clipboardText = clipboardText;

    /// <summary>
    /// Appends an action to the key chain. The action runs on the UI thread after the previous one
    /// finishes. Exceptions are caught inside Run, so one failure shows a message but does not
    /// break the chain for later keys.
    /// </summary>
    private void QueueKey(Func<Task> action)
    {
        var previous = keyQueue;
        async Task Run()
        {
            try
            {
                await previous;
                if (IsDisposed || serverClosed) return;
                await new UiThread(this);
                await action();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (!IsDisposed) Report("Não foi possível enviar o teclado. Reconecte o atendimento.");
            }
        }
        keyQueue = Run();
    }

    private void ForwardKey(int key, bool released)
    {
        // Ctrl state is read before localKeys is updated for this key.
        if (!CanDispatch) return;
        // Left, right or generic Ctrl held before this key is applied, so Ctrl+V is intercepted and
        // turned into a local-text paste rather than forwarded as plain keys.
        var controlHeld = localKeys.Contains((int)Keys.LControlKey) || localKeys.Contains((int)Keys.RControlKey) || localKeys.Contains((int)Keys.ControlKey);
        // A down event for a key already held is auto-repeat.
        var repeated = !released && localKeys.Contains(key);
        if (released) localKeys.Remove(key);
        else localKeys.Add(key);
        var otherModifierHeld = localKeys.Any(k => k is (int)Keys.Menu or (int)Keys.LWin or (int)Keys.RWin or (int)Keys.LMenu or (int)Keys.RMenu);
        // Ctrl+V without Alt or Win is not forwarded. Only its first non-repeated press starts a
        // paste of local text, and its release is dropped.
        if (key == (int)Keys.V && controlHeld && !otherModifierHeld)
        {
            if (!released && !repeated) QueueKey(PasteLocalText);
            return;
        }
        // Every other key is sent as a raw down or up, in queue order.
        QueueKey(() => send(new Message("key", SessionId: sessionId, Action: released ? "up" : "down", KeyCode: key)));
    }

    /// <summary>
    /// Forgets all held keys, aborts a pending paste wait, and asks the remote side to release its
    /// input.
    /// </summary>
    private void ReleaseViewerInput()
    {
        localKeys.Clear();
        pasteReady?.TrySetCanceled();
        QueueKey(() => send(new Message("release_input", SessionId: sessionId)));
    }

    /// <summary>
    /// Sends the local clipboard text, waits up to 5 seconds for the client to confirm that text,
    /// then sends Ctrl+V on the remote side.
    /// </summary>
    private async Task PasteLocalText()
    {
        if (!CanDispatch) return;
        try
        {
            var text = clipboardText is not null ? clipboardText() : (Clipboard.ContainsText() ? Clipboard.GetText() : null);
            if (string.IsNullOrEmpty(text)) { Report("Copie um texto no seu PC primeiro. Arquivos usam Enviar arquivo."); return; }
            if (text.Length > 65536) { Report("O limite para colar é 65 mil caracteres."); return; }
            // The hash identifies this exact text, so only a confirmation carrying the matching
            // hex string completes the wait.
            pasteHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
            // Continuations run asynchronously, so completing the task from Report does not run
            // the rest of the paste inside Report.
            pasteReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await send(new Message("clipboard", SessionId: sessionId, Text: text));
            // A timeout raises TimeoutException. Cancellation from ReleaseViewerInput or close
            // raises OperationCanceledException, which ends the paste silently.
            await pasteReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
            await new UiThread(this);
            // Focus can change during the wait, so it is checked again before keys are sent.
            if (!CanDispatch) return;
            await SendShortcut([(int)Keys.ControlKey, (int)Keys.V]);
            await new UiThread(this);
            // SendShortcut ends by releasing Ctrl, so modifiers the user still holds locally
            // (left/right Shift, Ctrl and Alt, plus the generic codes) are pressed again remotely
            // to match.
            var heldModifiers = localKeys.Where(k => k is >= (int)Keys.LShiftKey and <= (int)Keys.RMenu or (int)Keys.ShiftKey or (int)Keys.ControlKey or (int)Keys.Menu).ToArray();
            foreach (var key in heldModifiers)
                await send(new Message("key", SessionId: sessionId, Action: "down", KeyCode: key));
        }
        catch (TimeoutException) { Report("Texto enviado, sem confirmação para colar. Atualize o cliente ou tente novamente."); }
        catch (OperationCanceledException) { }
        catch (ExternalException) { Report("Área de transferência ocupada. Tente novamente."); }
        finally
        {
            pasteHash = null;
            pasteReady = null;
        }
    }

    /// <summary>
    /// Returns true for any text that starts with the prefix, even without a matching hash or a
    /// pending paste, so stale confirmations are not shown as messages.
    /// </summary>
    private bool ClipboardAcknowledged(string text)
    {
        const string prefix = "CLIPBOARD_READY:";
        if (!text.StartsWith(prefix, StringComparison.Ordinal)) return false;
        if (text[prefix.Length..] == pasteHash) pasteReady?.TrySetResult();
        return true;
    }
    private void FullScreenClicked(object? c, EventArgs e) => ToggleFullScreen();
    private void MoreClicked(object? c, EventArgs e) => secondary.Visible = !secondary.Visible;
    private void CloseClicked(object? c, EventArgs e) => Close();
    private async void CustomShortcutClicked(object? c, EventArgs e) => await CustomShortcut();
    /// <summary>
    /// Sends the clipboard text to the client without the Ctrl+V step or a confirmation wait.
    /// </summary>
    private async void SendTextClicked(object? c, EventArgs e)
    {
        try
        {
            if (!Clipboard.ContainsText()) { Report("Copie um texto no seu PC primeiro."); return; }
            var text = Clipboard.GetText(); if (text.Length > 65536) { Report("Texto excede o limite de 65 mil caracteres."); return; }
            await send(new Message("clipboard", SessionId: sessionId, Text: text)); Report("Enviando texto ao cliente…");
        }
        catch (ExternalException) { Report("A área de transferência está ocupada. Tente novamente."); }
        catch (IOException) { Report("Não foi possível enviar o texto. Reconecte o atendimento."); }
    }
    private async void SendFileClicked(object? c, EventArgs e) => await transfer.Start(this);
    private async void CancelTransferClicked(object? c, EventArgs e) => await transfer.Cancel();
    private void ViewModeChanged(object? c, EventArgs e) { ApplyViewMode(); ScheduleDisplaySize(); }
    /// <summary>
    /// Ignores changes made by DesktopInfo. Otherwise it stores the chosen id, using "all" when
    /// nothing is selected, and re-requests the display.
    /// </summary>
    private void MonitorChanged(object? c, EventArgs e) { if (updatingMonitors) return; selectedMonitor = monitorPicker.SelectedItem is MonitorChoice s ? s.Id : "all"; ScheduleDisplaySize(); }
    private void ViewportResized(object? c, EventArgs e) => ScheduleDisplaySize();
    private void ScreenMouseMoved(object? c, MouseEventArgs e) => Pointer("move", e.Location, null, null);
    /// <summary>
    /// Focuses the screen first, so a click also sends keyboard input to the remote side.
    /// </summary>
    private void ScreenMouseDown(object? c, MouseEventArgs e) { screen.Focus(); Pointer("down", e.Location, ButtonName(e.Button), null); }
    private void ScreenMouseUp(object? c, MouseEventArgs e) => Pointer("up", e.Location, ButtonName(e.Button), null);
    private void ScreenMouseWheel(object? c, MouseEventArgs e) => Pointer("wheel", e.Location, null, e.Delta);
    /// <summary>
    /// Losing activation or focus releases all remote input, so keys still held on the remote side
    /// do not stay stuck.
    /// </summary>
    private void ViewerDeactivated(object? c, EventArgs e) => ReleaseViewerInput();
    private void ScreenFocusLost(object? c, EventArgs e) => ReleaseViewerInput();
    /// <summary>
    /// F11, and Escape in full screen, are handled locally. Other keys are forwarded here only when
    /// the keyboard hook is not installed, because the hook calls ForwardKey itself. Escape always
    /// takes this path.
    /// </summary>
    private void ViewerKeyDown(object? c, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.SuppressKeyPress = true; return; }
        if (fullScreen && e.KeyCode == Keys.Escape) { ToggleFullScreen(); e.SuppressKeyPress = true; return; }
        if (screen.Focused && (keyboard?.Installed != true || e.KeyCode == Keys.Escape)) { ForwardKey((int)e.KeyCode, false); e.SuppressKeyPress = true; }
    }
    /// <summary>
    /// The release of F11 is never forwarded, matching its press, which is also kept local.
    /// </summary>
    private void ViewerKeyUp(object? c, KeyEventArgs e) { if (screen.Focused && e.KeyCode != Keys.F11 && (keyboard?.Installed != true || e.KeyCode == Keys.Escape)) { ForwardKey((int)e.KeyCode, true); e.SuppressKeyPress = true; } }
    /// <summary>
    /// Closing by the user sends "end". A server-initiated close already set serverClosed.
    /// </summary>
    private void ViewerClosing(object? c, FormClosingEventArgs e) { if (!serverClosed) _ = send(new Message("end", SessionId: sessionId)); }
    private void ViewerShown(object? c, EventArgs e)
    {
        // The hook is created once the form is shown and forwards keys only while ViewerFocused
        // holds.
        keyboard = new FocusedKeyboard(() => ViewerFocused, ForwardKey);
        if (!keyboard.Installed) Report("Captura exclusiva de atalhos indisponível. Use os botões de atalhos.");
        ScheduleDisplaySize();
    }
    /// <summary>
    /// Tears down the hook, any pending paste wait, the transfer, the pending display request, and
    /// the last frame image.
    /// </summary>
    private void ViewerClosed(object? c, FormClosedEventArgs e)
    {
        keyboard?.Dispose();
        pasteReady?.TrySetCanceled();
        transfer.Dispose();
        displayDebounce?.Cancel();
        var old = screen.Image;
        screen.Image = null;
        old?.Dispose();
    }
    /// <summary>
    /// ToString returns the label so the combo box shows readable monitor names.
    /// </summary>
    private record MonitorChoice(string Id, string Label) { public override string ToString() => Label; }
}
