/*
 * A modal dialog collects a client password of 16 to 128 characters, either to set it or to send
 * it as proof. After the dialog closes with OK, the password is read from Value.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Syrivan.Windows;

internal sealed class PasswordDialog : Form
{
    private readonly TextBox value = new() { UseSystemPasswordChar = true, MaxLength = 128, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 14), Margin = new Padding(0, 6, 0, 14) };
    public string Value => value.Text;
    public PasswordDialog(bool configure)
    {
        Text = configure ? "Definir senha individual deste cliente" : "Senha individual do cliente";
        var layout = DialogLayout.Root(this, configure ? "Uma senha para este cliente" : "Informar senha do cliente", "Prefira uma senha aleatória exclusiva, de 16 a 128 caracteres. Ela só vale quando habilitada no cliente e não substitui a autorização do suporte.");
        DialogLayout.Add(layout, value);
        var reveal = new CheckBox { Text = "Mostrar senha", AutoSize = true, ForeColor = Brand.Muted };
        // Only masks or reveals the text; the entered value is unchanged.
        reveal.CheckedChanged += (_, _) => value.UseSystemPasswordChar = !reveal.Checked;
        DialogLayout.Add(layout, reveal);
        if (configure)
        {
            var random = DialogLayout.Button("Gerar senha aleatória", false);
            // 20 random bytes become 40 hex characters, inside the range the dialog enforces.
            random.Click += (_, _) => value.Text = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
            DialogLayout.Add(layout, random);
        }
        var ok = DialogLayout.Button(configure ? "Salvar" : "Enviar prova", true);
        // Only lengths of 16 or more close with OK; the TextBox's MaxLength supplies the 128 cap.
        ok.Click += (_, _) => { if (value.Text.Length >= 16) { DialogResult = DialogResult.OK; Close(); } else MessageBox.Show(this, "A senha precisa ter pelo menos 16 caracteres."); };
        var cancel = DialogLayout.Button("Cancelar", false); cancel.DialogResult = DialogResult.Cancel;
        // Enter and Escape trigger ok and cancel, and Enter still goes through the length check.
        DialogLayout.Actions(layout, cancel, ok); AcceptButton = ok; CancelButton = cancel;
    }
}
