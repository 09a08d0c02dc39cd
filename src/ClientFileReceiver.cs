/*
 * Receives one offered file at a time over a message channel. An offer is checked, then a
 * destination comes from the caller's chooser or a save dialog. Accepted chunks are written to a
 * hidden temporary file beside the destination while a SHA-256 hash accumulates. On completion the
 * size and hash must match the offer before the temporary file is moved into place. Any listed IO,
 * format or integrity error instead resets all state through Dispose and sends a cancel. The id
 * and session fields mark the single active transfer, and Dispose clears them so a new offer can
 * be taken.
 */
using System.Security.Cryptography;
using Syrivan.Protocol;

namespace Syrivan.Windows;

internal sealed class ClientFileReceiver(
    Form owner,
    Func<Message, Task> send,
    Action<string> report,
    Func<Message, string?>? chooseDestination = null,
    Func<bool>? useAllowedFolder = null) : IDisposable
{
    /// <summary>
    /// Leaves useAllowedFolder null, so folderTransfer stays false and the chooser, when given, is
    /// still used because a null result is "not false".
    /// </summary>
    public ClientFileReceiver(Form owner, Func<Message, Task> send, Action<string> report, Func<Message, string?>? chooseDestination)
        : this(owner, send, report, chooseDestination, null) { }

    /// <summary>
    /// Set to !folderTransfer only while the chooser or dialog runs, and reset in a finally block
    /// even if that throws.
    /// </summary>
    public bool AwaitingLocalChoice { get; private set; }

    /// <summary>
    /// All null while idle; digest holds the offer's hex hash and temporary the path being written.
    /// </summary>
    private string? id, session, destination, temporary, digest;
    /// <summary>
    /// expected is the offered byte count, received the running total, and sequence the next chunk
    /// number accepted.
    /// </summary>
    private long expected, received;
    private int sequence;
    private bool folderTransfer;
    private FileStream? stream;
    private IncrementalHash? hash;

    public void Receive(Message m)
    {
        try
        {
            if (m.Type == "file_offer") { Offer(m); return; }
            // Every message other than an offer is ignored silently unless it names the active
            // transfer and session.
            if (id is null || m.TransferId != id || m.Session != session) return;
            if (m.Type == "file_cancel") { Dispose(); report("Recebimento cancelado."); return; }
            if (m.Type == "file_chunk")
            {
                // The post-increment makes chunks arrive strictly as 0, 1, 2…; a gap or repeat
                // fails the whole transfer.
                if (stream is null || hash is null || m.Sequence != sequence++ || m.Data is null) throw new InvalidDataException("Sequência do arquivo inválida.");
                var bytes = Convert.FromBase64String(m.Data);
                // With expected 100000 and received 98304, a 2000-byte chunk is refused while a
                // 1696-byte chunk fits; each chunk is also capped at 64 KiB.
                if (bytes.Length > 64 * 1024 || received + bytes.Length > expected) throw new InvalidDataException("Tamanho inválido.");
                stream.Write(bytes);
                hash.AppendData(bytes);
                received += bytes.Length;
                // Integer percent; Math.Max keeps a zero-byte offer from dividing by zero.
                report($"Recebendo arquivo · {received * 100 / Math.Max(1, expected)}% · Encerrar cancela o envio");
            }
            else if (m.Type == "file_complete")
            {
                // digest was set by Offer before stream existed; a malformed hex string throws
                // FormatException, which the catch below handles.
                if (stream is null || hash is null || received != expected || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(digest!))) throw new InvalidDataException("Integridade do arquivo inválida.");
                // The stream is flushed to disk and closed before the move so the moved file holds
                // every byte and is not held open.
                stream.Flush(true);
                stream.Dispose();
                stream = null;
                // Folder transfers never overwrite; an existing file makes the move throw
                // IOException, which cancels the transfer.
                File.Move(temporary!, destination!, overwrite: !folderTransfer);
                // Cleared before Dispose so Dispose does not delete the file now at destination.
                temporary = null;
                // Built before Dispose, which nulls session and id.
                var complete = new Message("file_received", Session: session, Result: "OK", TransferId: id);
                report("Arquivo recebido: " + destination + ". Não foi aberto automaticamente.");
                Dispose();
                _ = send(complete);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException or CryptographicException)
        {
            // Falls back to the incoming message's ids when no transfer is active.
            var cancel = new Message("file_cancel", Session: session ?? m.Session, TransferId: id ?? m.TransferId);
            Dispose();
            report("Recebimento interrompido: " + ex.Message);
            _ = send(cancel);
        }
    }

    private void Offer(Message m)
    {
        // Declines while another transfer is active, when the size is outside 0 to 100 MiB, or
        // when the hash is not 64 characters.
        if (id is not null || m.TransferId is null || m.FileName is null || m.FileSize is not (>= 0 and <= 104_857_600) || m.FileHash?.Length != 64)
        { _ = send(new Message("file_decline", Session: m.Session, TransferId: m.TransferId)); return; }
        var name = Path.GetFileName(m.FileName);
        // GetFileName strips any directory part, so a name carrying a path no longer matches and
        // is declined.
        if (name != m.FileName || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { _ = send(new Message("file_decline", Session: m.Session, TransferId: m.TransferId)); return; }
        // Claimed before the dialog so other offers are declined while the choice is pending.
        id = m.TransferId;
        session = m.Session;
        var save = new SaveFileDialog
        {
            Title = $"Aceitar arquivo da equipe Brivinia ({m.FileSize / 1024:N0} KB) — escolha onde salvar",
            FileName = name, OverwritePrompt = true, AddExtension = false
        };
        try
        {
            folderTransfer = useAllowedFolder?.Invoke() is true;
            // Disable Stop only while a local choice is pending.
            AwaitingLocalChoice = folderTransfer is false;
            string? chosen = null;
            DialogResult result;
            try
            {
                if (chooseDestination is not null && useAllowedFolder?.Invoke() is not false)
                {
                    chosen = chooseDestination(m);
                    result = chosen is null ? DialogResult.Cancel : DialogResult.OK;
                }
                else
                {
                    result = save.ShowDialog(owner);
                }
            }
            finally { AwaitingLocalChoice = false; }
            // A cancel or revocation during the modal choice runs Dispose and clears id, so the
            // choice is dropped.
            if (id != m.TransferId) return;
            if (result != DialogResult.OK)
            { var d = new Message("file_decline", Session: session, TransferId: id); Dispose(); _ = send(d); return; }
            destination = chosen ?? save.FileName;
            // The random name plus FileMode.CreateNew below means an existing file is never
            // reused.
            temporary = Path.Combine(Path.GetDirectoryName(destination)!, ".brivinia-" + Guid.NewGuid().ToString("N") + ".part");
            digest = m.FileHash; expected = m.FileSize!.Value; received = 0; sequence = 0;
            stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            report("Recebimento autorizado. Encerrar o atendimento cancela o arquivo.");
            _ = send(new Message("file_accept", Session: session, TransferId: id));
        }
        finally { save.Dispose(); }
    }

    /// <summary>
    /// Only folder transfers with an active id are cancelled; otherwise nothing happens.
    /// </summary>
    public void RevokeFolderPermission()
    {
        if (!folderTransfer || id is null) return;
        // Closing the active stream before replying prevents a permission
        // change from publishing a partial file.
        var transfer = id;
        var cancel = new Message("file_cancel", Session: session, TransferId: transfer);
        Dispose();
        _ = send(cancel);
        report("Permissão de pasta removida; transferência cancelada.");
    }

    /// <summary>
    /// Repeated calls find nothing left to release; IO and access errors while closing or deleting
    /// are swallowed.
    /// </summary>
    public void Dispose()
    {
        try { stream?.Dispose(); } catch (IOException) { }
        stream = null; hash?.Dispose(); hash = null;
        if (temporary is not null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        id = session = temporary = destination = null; digest = null;
    }
}
