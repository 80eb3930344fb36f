namespace PrileRix;

// Selettore di percorsi generico per le operazioni sui file (export, ricezione messaggio, backup del database).
internal static class SelettoreFile
{
    // Mostra il dialogo "Salva con nome", precompilato con `nomesuggerito`. Restituisce il percorso
    // scelto, o null se l'utente annulla.
    internal static string? Salvaconnomefnz(IWin32Window? proprietario, string nomesuggerito)
    {
        // Called from background work too: the dialog always opens on its owner's thread.
        string? scelto = null;
        if (Componenti.Sulthreaddellafinestrafnz(proprietario, () => scelto = Salvaconnomefnz(proprietario, nomesuggerito))) return scelto;
        using SaveFileDialog finestra = new SaveFileDialog();
        finestra.FileName = nomesuggerito;
        // No type filter: the extension comes only from the suggested name.
        finestra.Filter = "Tutti i file (*.*)|*.*";
        // Any result other than OK, including closing the dialog, counts as a cancel and returns
        // null.
        return finestra.ShowDialog(proprietario) == DialogResult.OK ? finestra.FileName : null;
    }

    // Scrive i dati sul percorso scelto, con l'avviso standard se la scrittura fallisce. Restituisce false
    // se il file non è stato salvato.
    internal static bool Salvabytefnz(IWin32Window? proprietario, string percorso, byte[] dati)
    {
        try
        {
            // Overwrites an existing file. The dialog has already asked the user before replacing
            // it.
            File.WriteAllBytes(percorso, dati);
            return true;
        }
        catch (Exception errore)
        {
            // Only the exception type is logged, not the path or the message.
            Credenziali.Registralogfnz("SelettoreFile", "salva", "errore", errore.GetType().Name);
            Componenti.Mostraavvisofnz(proprietario, Tema.Titolofnz(), "Impossibile salvare il file: " + Credenziali.Traducierrorefnz(errore));
            return false;
        }
    }

    // Copia un file già esistente sul percorso scelto (gli allegati scaricati), con lo stesso
    // avviso standard in caso di errore.
    internal static bool Copiafilefnz(IWin32Window? proprietario, string percorsoorigine, string percorsodestinazione)
    {
        try
        {
            // overwrite: true matches the save dialog, where the user has already agreed to
            // replace the file.
            File.Copy(percorsoorigine, percorsodestinazione, overwrite: true);
            return true;
        }
        catch (Exception errore)
        {
            Credenziali.Registralogfnz("SelettoreFile", "copia", "errore", errore.GetType().Name);
            Componenti.Mostraavvisofnz(proprietario, Tema.Titolofnz(), "Impossibile salvare il file: " + Credenziali.Traducierrorefnz(errore));
            return false;
        }
    }
}
