/*
 * Builds the Keys screen as a fixed 68-pixel header above a body that a redraw closure fills from
 * the stored key list. The header buttons start generation or import, save any resulting keys to
 * the archive, and call the same closure. Each key row gets that closure too, so changes to trust,
 * deletions and new keys all rebuild the whole list. Import reads the file and parses the key
 * inside an async job. It posts alerts and the redraw back to the form through BeginInvoke.
 */
namespace PrileRix;

/// <summary>
/// Schermata Chiavi: elenco delle chiavi (pubbliche e coppie) con generazione e import.
/// </summary>
internal static class SchermataChiavi
{
    internal static Control Costruiscifnz(FormPrincipale host)
    {
        TableLayoutPanel radice = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Tema.Glocoloresfondo
        };
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        Panel corpoContenitore = new() { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };
        // Declared as null! before assignment so the lambda can refer to itself and hand itself to
        // each row's handlers.
        Action ridisegna = null!;
        ridisegna = () =>
        {
            List<ChiaveCritto> chiavi = ArchivioAccesso.Archiviofnz().Elencachiavifnz();
            List<Control> righe = new();
            // An empty archive produces a single greyed placeholder row instead of a blank body.
            if (chiavi.Count == 0)
            {
                righe.Add(Componenti.Crearigaelencofnz("Nessuna chiave. Genera una coppia o importa una chiave pubblica.",
                    colore: Tema.Glocoloretestoattenuato));
            }
            foreach (ChiaveCritto chiave in chiavi)
            {
                righe.Add(Crearigachiavefnz(host, chiave, ridisegna));
            }
            // Clearing first and adding one scrolling column means each redraw replaces the
            // previous list entirely.
            Componenti.Svuotafnz(corpoContenitore);
            corpoContenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(righe));
        };
        // Fills the body once before the header exists.
        ridisegna();

        Panel intestazione = Componenti.Creaintestazioneschermofnz(
            "Chiavi di cifratura",
            () =>
            {
                // After navigating back, the host must reapply the current screen for the change
                // to show.
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
            },
            azionidestra:
            [
                Componenti.Creapulsantetestofnz("+ Genera coppia", Tema.Glocoloreaccento,
                    () => DialoghiChiavi.Mostradialogogenerafnz(host, async (nome, indirizzo) =>
                    {
                        (ChiaveCritto Pubblica, ChiaveCritto Privata)? coppia =
                            await MotoreCifratura.Generachiavifnz(nome, indirizzo);
                        // A failed generation only shows an alert and saves nothing.
                        if (coppia == null)
                        {
                            Componenti.Mostraavvisofnz(host, "Genera coppia", "Generazione non riuscita.");
                            return;
                        }
                        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
                        // Both halves are saved before the list is redrawn, so the new pair
                        // appears as two rows.
                        archivio.Salvachiavefnz(coppia.Value.Pubblica);
                        archivio.Salvachiavefnz(coppia.Value.Privata);
                        ridisegna();
                    })),
                Componenti.Creapulsantetestofnz("Importa pubblica", Tema.Glocoloretesto,
                    () =>
                    {
                        using OpenFileDialog selettore = new()
                        {
                            Filter = "Chiave pubblica PGP (*.asc;*.pgp;*.gpg)|*.asc;*.pgp;*.gpg|Tutti i file (*.*)|*.*",
                            CheckFileExists = true
                        };
                        // Cancelling the picker returns before any background work is launched.
                        if (selettore.ShowDialog(host) != DialogResult.OK)
                        {
                            return;
                        }
                        // The path is copied out because the picker is disposed when this handler
                        // returns, possibly before the async job runs.
                        string percorso = selettore.FileName;
                        AzioniMessaggio.Lanciasicurofnz("SchermataChiavi.Importa", async () =>
                        {
                            byte[] dati;
                            try
                            {
                                dati = await File.ReadAllBytesAsync(percorso);
                            }
                            catch (Exception eccezione)
                            {
                                // A read failure is only logged, with the exception type name, and
                                // the user sees no alert.
                                Credenziali.Registralogfnz("SchermataChiavi.Importa", "lettura file", "errore", eccezione.GetType().Name);
                                return;
                            }
                            ChiaveCritto? chiave = await MotoreCifratura.Importachiavepubblicafnz(dati, MotoreCifratura.Glostandardpgp);
                            if (chiave == null)
                            {
                                // The alert is posted to the form's thread rather than shown from
                                // this async continuation.
                                host.BeginInvoke(() =>
                                    Componenti.Mostraavvisofnz(host, "Importa chiave", "File non valido o chiave non riconosciuta."));
                                return;
                            }
                            ArchivioAccesso.Archiviofnz().Salvachiavefnz(chiave);
                            host.BeginInvoke(ridisegna);
                        });
                    })
            ]);

        radice.Controls.Add(intestazione, 0, 0);
        radice.Controls.Add(corpoContenitore, 0, 1);
        return radice;
    }

    /// <summary>
    /// Builds one key's column: a title row, a trust checkbox for public keys, and an action row.
    /// </summary>
    private static Control Crearigachiavefnz(FormPrincipale host, ChiaveCritto chiave, Action ridisegna)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        string tipo = chiave.Privata == 1 ? "privata" : "pubblica";
        // A positive expiry is read as Unix milliseconds and shown as a local dd/MM/yyyy date.
        // Zero or below adds nothing.
        string scade = chiave.Datascadenza > 0
            ? ", scade " + DateTimeOffset.FromUnixTimeMilliseconds(chiave.Datascadenza).ToLocalTime().ToString("dd/MM/yyyy")
            : "";
        Panel intestazione = Componenti.Crearigaelencofnz(
            (chiave.Nome.Length > 0 ? chiave.Nome : chiave.Indirizzo) + " (" + tipo + scade + ")",
            chiave.Indirizzo,
            colore: chiave.Privata == 1 ? Tema.Glocoloreaccento : Tema.Glocoloretesto);
        List<Control> righe = new() { intestazione };
        if (chiave.Privata == 0)
        {
            righe.Add(Componenti.Creaopzioneaspuntafnz(
                chiave.Livellofiducia != 0,
                "Chiave fidata",
                () =>
                {
                    // Toggles between 0 and 1, so any nonzero trust level becomes 0. The key is
                    // saved before the redraw rebuilds the checkbox.
                    chiave.Livellofiducia = chiave.Livellofiducia == 0 ? 1 : 0;
                    archivio.Salvachiavefnz(chiave);
                    ridisegna();
                },
                true));
        }
        FlowLayoutPanel azioni = new()
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            BackColor = Color.Transparent
        };
        // Export is offered only for public keys. The suggested name is the email, or "chiave",
        // plus "_pubblica.asc".
        if (chiave.Privata == 0)
        {
            azioni.Controls.Add(Componenti.Creapulsantetestofnz("Esporta", Tema.Glocoloretesto, () =>
            {
                string? destinazione = SelettoreFile.Salvaconnomefnz(host,
                    (chiave.Indirizzo.Length > 0 ? chiave.Indirizzo : "chiave") + "_pubblica.asc");
                if (destinazione != null)
                {
                    // Writes the stored Materialecifrato bytes unchanged to the chosen path.
                    SelettoreFile.Salvabytefnz(host, destinazione, chiave.Materialecifrato);
                }
            }));
        }
        azioni.Controls.Add(Componenti.Creapulsantetestofnz("Elimina", Tema.Glocoloreerrore, () =>
        {
            // The warning for a private key states that messages encrypted with its public key
            // will become unreadable.
            string messaggio = chiave.Privata == 1
                ? "La chiave privata di " + chiave.Indirizzo + " sara' eliminata: i messaggi cifrati con la sua chiave pubblica non saranno piu' leggibili."
                : "La chiave pubblica di " + chiave.Indirizzo + " sara' eliminata.";
            Componenti.Mostradialogoconfermafnz(host, "Elimina chiave", messaggio, "Elimina", () =>
            {
                // The key is deleted by Id only after the user confirms, and then the list is
                // rebuilt.
                archivio.Eliminachiavefnz(chiave.Id);
                ridisegna();
            });
        }));
        righe.Add(azioni);
        return Componenti.Creacolonnafnz(righe);
    }
}
