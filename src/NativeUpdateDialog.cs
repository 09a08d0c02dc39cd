/*
 * A modal dialog downloads an update through NativeUpdateEngine.Prepare and then confirms it. One
 * action button has two phases: while Prepared is null it starts or retries a download, and once
 * Prepared is set it closes the dialog with OK so the caller can use that result. While
 * downloading, the Cancel button and window closing only cancel the token, keeping the dialog open
 * until the task ends. Any close without OK after a download hands the prepared result to
 * NativeUpdateEngine.Cleanup.
 */
namespace Syrivan.Windows;

internal sealed class NativeUpdateDialog : Form
{
    private readonly ComboBox mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    private readonly Label description = new() { AutoSize = true, Dock = DockStyle.Top };
    /// <summary>
    /// A maximum of 1000 gives the bar tenth-of-a-percent steps.
    /// </summary>
    private readonly ProgressBar progress = new() { Dock = DockStyle.Top, Maximum = 1000, Height = 24 };
    private readonly Button action = new() { Text = "Baixar atualização", Dock = DockStyle.Top, Height = 44 };
    private readonly Button cancel = new() { Text = "Cancelar", Dock = DockStyle.Top, Height = 44 };
    private readonly string role;
    private CancellationTokenSource? cancellation;
    private bool downloading;

    public string? Prepared { get; private set; }

    public NativeUpdateDialog(string role)
    {
        this.role = role;
        Brand.Window(this, new(480, 370)); Text = "Atualizar aplicativo"; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new(22) };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Each call appends an auto-sized row and advances RowCount, so controls stack in call
        // order.
        void Add(Control c) { root.RowStyles.Add(new(SizeType.AutoSize)); root.Controls.Add(c, 0, root.RowCount++); c.Margin = new(0, 0, 0, 14); }
        Controls.Add(root);
        Add(new Label { Text = "Atualizar com segurança", AutoSize = true, Font = new("Segoe UI", 18, FontStyle.Bold), ForeColor = Brand.Ink });
        // installed is computed once and captured by the click handler.
        var ctx = new UpdateContext(role); bool installed = ctx.IsInstalled(NativeUpdateEngine.OwnFile);
        // Only a CLIENT that is not installed gets a visible choice: index 0 means portable, index
        // 1 means installer.
        if (role == "CLIENT" && !installed)
        {
            mode.Items.AddRange(["Continuar como portátil", "Instalar neste computador"]); mode.SelectedIndex = 0; Add(mode);
        }
        else { mode.Items.Add("Atualizar instalação deste usuário"); mode.SelectedIndex = 0; mode.Visible = false; }
        description.Text = "O download será conferido por assinatura e hash. Depois, confirme para encerrar este aplicativo e abrir a nova versão.";
        description.MaximumSize = new(420, 0); Add(description); Add(progress);
        var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 48, ColumnCount = 2, Margin = Padding.Empty }; buttons.ColumnStyles.Add(new(SizeType.Percent, 60)); buttons.ColumnStyles.Add(new(SizeType.Percent, 40)); buttons.Controls.Add(action, 0, 0); buttons.Controls.Add(cancel, 1, 0); Add(buttons);
        action.Click += async (_, _) => await DownloadOrConfirm(installed);
        // During a download this only requests cancellation; the dialog closes later from
        // DownloadOrConfirm's finally block.
        cancel.Click += (_, _) => { if (downloading) { cancellation?.Cancel(); description.Text = "Cancelando download…"; return; } DialogResult = DialogResult.Cancel; Close(); };
        // Closing during a download cancels the download instead.
        FormClosing += (_, e) => { if (downloading) { e.Cancel = true; cancellation?.Cancel(); } };
        FormClosed += (_, _) =>
        {
            cancellation?.Dispose();
            // Cleanup runs only when a download finished but was not confirmed with OK.
            if (DialogResult != DialogResult.OK && Prepared is not null) NativeUpdateEngine.Cleanup(ctx, Prepared);
        };
    }

    private async Task DownloadOrConfirm(bool installed)
    {
        // The second press confirms an already prepared update.
        if (Prepared is not null) { DialogResult = DialogResult.OK; Close(); return; }
        // A new token source per attempt, disposing the previous one; the mode is locked while
        // downloading.
        downloading = true; action.Enabled = false; mode.Enabled = false; cancellation?.Dispose(); cancellation = new();
        var kind = role == "CLIENT" && !installed && mode.SelectedIndex == 0 ? "portable" : "installer";
        try
        {
            var downloadProgress = new Progress<(long done, long total)>(p =>
            {
                if (IsDisposed) return;
                // For example, 524288 bytes done of 2097152 gives 250, a quarter of the bar; the
                // clamp bounds the value to 0 to 1000.
                progress.Value = (int)Math.Clamp(p.done * 1000 / p.total, 0, 1000);
                description.Text = $"Baixando e conferindo: {p.done / 1048576.0:N1} de {p.total / 1048576.0:N1} MB";
            });
            // Progress reports are raised on the UI context, and the handler skips them once the
            // form is disposed.
            Prepared = await NativeUpdateEngine.Prepare(role, kind, downloadProgress, cancellation.Token);
            description.Text = kind == "portable"
                ? "Download verificado. O arquivo portátil será substituído; a cópia anterior só será removida após a nova versão abrir."
                : "Download verificado. O instalador atualizará este usuário, encerrará esta versão e abrirá a nova. O Windows ainda pode pedir confirmação.";
            action.Text = "Atualizar e reiniciar"; progress.Value = 1000;
        }
        catch (OperationCanceledException) { DialogResult = DialogResult.Cancel; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { description.Text = "Download não concluído: " + ex.Message; action.Text = "Tentar novamente"; }
        finally { downloading = false; action.Enabled = true; mode.Enabled = Prepared is null; if (DialogResult == DialogResult.Cancel) Close(); }
    }
}
