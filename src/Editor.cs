using System.Text.RegularExpressions;

namespace PrileRix;

// Editor del nuovo messaggio: si compone e si invia dentro l'applicazione.
internal static class Editor
{
    /// <summary>
    /// This is static, so the last link offered from the clipboard is remembered across editor
    /// instances and the same link is not proposed again.
    /// </summary>
    private static string Gloultimolinkpropostoeditor = "";

    internal static Control Costruiscifnz(FormPrincipale host, long? bozzaid, long contoid,
                                          bool cursoreiniziale = false, bool focoa = false)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        List<Account> conti = archivio.Elencacontifnz();
        BozzaDb? bozzadb =
            bozzaid.HasValue && bozzaid.Value != 0 ? archivio.Bozzaperidfnz(bozzaid.Value) : null;

        Bozza b = bozzadb != null ? Invio.Bozzadadbfnz(bozzadb) : Invio.Nuovabozzafnz(contoid);
        b.Cursorinizio |= cursoreiniziale;
        b.Focoa |= focoa;

        bool backgroundterminato = false;
        if (b.Allegatidaoriginale != 0)
        {
            long origine = b.Allegatidaoriginale;
            // The field is cleared before the import starts, so a later autosave or rebuild does
            // not import the original message's attachments a second time.
            b.Allegatidaoriginale = 0;
            // The import runs in the background and only raises a flag. The polling timer sees the
            // flag on the UI thread and refreshes the attachment section there.
            AzioniMessaggio.Lanciasicurofnz("Editor.Importaallegati", async () =>
            {
                await Invio.Importaallegatioriginalefnz(b, origine);
                backgroundterminato = true;
            });
        }
        // If the draft's account is not in the list, FindIndex returns -1 and the first account is
        // used. With no accounts the index stays 0, which equals Count, so every later access
        // checks indiceconto < conti.Count.
        int indiceconto = Math.Max(0, conti.FindIndex(c => c.Id == b.Contoid));
        string a = b.A, cc = b.Cc, ccn = b.Ccn, oggetto = b.Oggetto, testo = b.Testo;
        // The Cc/Ccn group opens already expanded when either field has text beyond whitespace.
        bool ccnaperta = b.Cc.Trim().Length > 0 || b.Ccn.Trim().Length > 0;
        bool inviando = false;
        string errore = "";
        bool okoggetto = false, okallegato = false;
        List<AllegatoBozza> coda = new();
        HashSet<long> tentatilimite = new();
        // 0 in attesa, 1 invio riuscito (attendere la navigazione di uscita), 2 errore da mostrare
        int invioesito = 0;
        bool firmapgp = b.Firmapgp;
        bool cifrapgp = b.Cifrapgp;
        // This is assigned after the local functions are declared. Inviafnz and the polling
        // timer use it only after that point.
        Button pulsanteinvia = null!;

        Panel radice = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };
        Panel corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };
        // This starts as a no-op so calls made before the first build are harmless. It is replaced
        // by Ricostruiscifnz before the first build.
        Action ridisegnacorpofnz = () => { };

        void Aggiornabozzafnz()
        {
            b.A = a; b.Cc = cc; b.Ccn = ccn; b.Oggetto = oggetto; b.Testo = testo;
            b.Firmapgp = firmapgp; b.Cifrapgp = cifrapgp;
            if (indiceconto < conti.Count) b.Contoid = conti[indiceconto].Id;
        }

        // Salvataggio automatico silenzioso: la bozza viene memorizzata nell'archivio
        // solo se non e' vuota (la sola firma automatica non conta come contenuto).
        void Salvaautomaticofnz()
        {
            Aggiornabozzafnz();
            string firmaautomatica = Invio.Testofirmamailfnz(indiceconto < conti.Count ? conti[indiceconto] : null);
            // An empty draft is never written, so b.Id stays 0 until there is real content.
            if (Invio.Bozzavuotafnz(b, firmaautomatica)) { return; }
            // The id returned by the archive is stored back. The first save creates the record and
            // later saves update the same one.
            b.Id = archivio.Salvabozzafnz(b.Id, b.Contoid, Invio.Bozzajsonfnz(b));
        }

        void Eliminabozzafnz()
        {
            // A draft that was never saved has Id 0 and is not in the archive.
            if (b.Id != 0) { archivio.Eliminabozzafnz(b.Id); }
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        }

        void Scartafnz(object? mittente, EventArgs e)
        {
            Componenti.Mostradialogoconfermafnz(host, "Scartare la mail?",
                "Il contenuto scritto non sara' salvato nelle bozze.", "Scarta", Eliminabozzafnz);
        }

        // Controlla la bozza, chiede conferma per oggetto vuoto o allegato dimenticato
        // e poi invia il messaggio in background.
        void Inviafnz()
        {
            Aggiornabozzafnz();
            string? avviso = Invio.Controllabozzafnz(b);
            if (avviso != null) { errore = avviso; ridisegnacorpofnz(); return; }
            if (indiceconto >= conti.Count) { errore = "Nessun account disponibile."; ridisegnacorpofnz(); return; }
            Account conto = conti[indiceconto];
            if (oggetto.Trim().Length == 0 && !okoggetto)
            {
                Componenti.Mostradialogoconfermafnz(host, "Senza oggetto", "Inviare la mail senza oggetto?",
                    "Invia", () => { okoggetto = true; Inviafnz(); });
                return;
            }
            // Quoted text is stripped first, so a mention of an attachment in a quoted reply does
            // not trigger the warning.
            if (!okallegato && b.Allegati.Count == 0 &&
                Regex.IsMatch(AllegatiEditor.Testosenzacitazionifnz(testo), @"allegat|attach", RegexOptions.IgnoreCase))
            {
                Componenti.Mostradialogoconfermafnz(host, "Allegato dimenticato?",
                    "Nel testo si parla di un allegato ma non ce n'e' nessuno. Inviare comunque?",
                    "Invia", () => { okallegato = true; Inviafnz(); });
                return;
            }
            errore = ""; inviando = true; ridisegnacorpofnz();
            pulsanteinvia.Text = "Invio...";
            pulsanteinvia.Enabled = false;

            // The id is read before the async launch. It is deleted only after a successful send,
            // so a failed send keeps the draft.
            long idbozza = b.Id;
            // Su successo la navigazione torna alle Mail e parte la sincronizzazione
            // dell'account. Su errore si resta nell'editor per correggere e riprovare.
            AzioniMessaggio.Lanciasicurofnz("Editor.Invia", async () =>
            {
                try
                {
                    await Invio.Inviamessaggiofnz(conto, b, null);
                    // An id of 0 means the draft was never saved, because it was empty, so there
                    // is nothing to delete.
                    if (idbozza != 0) { archivio.Eliminabozzafnz(idbozza); }
                    // La sincronizzazione parte a invio concluso, in un lancio separato.
                    AzioniMessaggio.Lanciasicurofnz("Editor.Sincronizza", async () =>
                    {
                        await Sincronizzazione.Sincronizzaaccountfnz(conto.Id);
                    });
                    // The background task only sets this code and errore and never touches
                    // controls. The polling timer reads the code on the UI thread and does the
                    // navigation or redraw.
                    invioesito = 1;
                }
                catch (Exception ecc)
                {
                    Credenziali.Registralogfnz("Editor", "invio", "errore", ecc.GetType().Name);
                    errore = Credenziali.Traducierrorefnz(ecc);
                    invioesito = 2;
                    // Whoever has already left the editor does not see the error: the mail stays in the
                    // drafts, as leaving would have saved it.
                    if (radice.Parent == null) { Salvaautomaticofnz(); }
                }
            });
        }

        // "Programma invio": si mette la bozza in coda per l'orario scelto e l'editor si
        // chiude; a quell'ora la spedisce InvioProgrammato.
        void Programmafnz()
        {
            Aggiornabozzafnz();
            string? avviso = Invio.Controllabozzafnz(b);
            if (avviso != null) { errore = avviso; ridisegnacorpofnz(); return; }
            // The draft is handed to the scheduler with its current id. The editor closes only if
            // scheduling did not throw; on error it stays open and shows the message.
            Componenti.Mostradialogoprogrammazionefnz(host, scelta =>
            {
                try
                {
                    InvioProgrammato.Programmamailfnz(b, b.Id, scelta);
                    Navigazione.Indietrofnz();
                    host.Applicaschermatacorrentefnz();
                }
                catch (Exception ecc)
                {
                    Credenziali.Registralogfnz("Editor", "programma", "errore", ecc.GetType().Name);
                    errore = Credenziali.Traducierrorefnz(ecc);
                    ridisegnacorpofnz();
                }
            });
        }

        // Salva la bozza e torna alla schermata precedente.
        void Indietrofnz()
        {
            // The draft is saved before leaving, so going back keeps the work. An empty draft is
            // still skipped, and so is one being sent, as for the autosave, unless its send failed.
            if (!inviando || invioesito == 2) { Salvaautomaticofnz(); }
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        }

        Color colorescarta = Componenti.Coloreruolofnz("distruttivo");
        PulsanteArrotondato pulsantescarta = new PulsanteArrotondato
        {
            Text = "Scarta", BackColor = colorescarta, ForeColor = Componenti.Coloretestosusfondofnz(colorescarta),
            AutoSize = false, Width = 82, Height = 34, Margin = new Padding(2, 4, 2, 4),
            Font = new Font("Segoe UI", Tema.Glotagliafontbottone, FontStyle.Bold)
        };
        pulsantescarta.Click += Scartafnz;
        // The empty action keeps the helper's signature satisfied. The real handler is attached on
        // the next line, because Inviafnz needs pulsanteinvia to exist.
        pulsanteinvia = Componenti.Creapulsantetestofnz("Invia", Tema.Glocoloreaccento, () => { });
        pulsanteinvia.Click += (_, _) => Inviafnz();
        // "Programma" non invia adesso: la bozza aspetta l'orario scelto.
        Button pulsanteprogramma = Componenti.Creapulsantetestofnz("Programma", Tema.Glocoloretesto, Programmafnz);

        Panel intestazione = Componenti.Creaintestazioneschermofnz("Scrivi messaggio", Indietrofnz, null, null, new List<Control> { pulsantescarta, pulsanteprogramma, pulsanteinvia });

        void Ricostruiscifnz()
        {
            Componenti.Svuotafnz(corpocontenitore);
            corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(Costruisciformfnz()));
            // The attachment queue is processed after every rebuild, so it works against the
            // controls that were just created.
            Elaboracodafnz();
        }
        ridisegnacorpofnz = Ricostruiscifnz;
        Ricostruiscifnz();

        // Sostituisce la sola sezione allegati in mezzo ai controlli di radice, senza
        // ricostruire i campi in cui si sta scrivendo.
        void Aggiornasezioneallegatifnz()
        {
            Panel? form = corpocontenitore.Controls.Count > 0 ? corpocontenitore.Controls[0] as Panel : null;
            Control? vecchia = (form?.Controls.Cast<Control>())?.FirstOrDefault(c => c.Tag as string == "sezioneallegati");
            // If the section is not found, for example with no accounts, the whole body is rebuilt
            // instead.
            if (form == null || vecchia == null) { ridisegnacorpofnz(); return; }
            // The old child index and tab index are kept, so the new section takes the same place
            // in layout and keyboard order.
            int posizione = form.Controls.GetChildIndex(vecchia);
            int indicetab = vecchia.TabIndex;
            form.Controls.Remove(vecchia);
            // The removed section is disposed here because nothing else holds or frees it.
            vecchia.Dispose();
            Panel nuova = AllegatiEditor.Costruiscisezioneallegatifnz(host, b, conti, () => indiceconto, coda,
                tentatilimite, () => testo, v => backgroundterminato = v, ridisegnacorpofnz);
            nuova.Tag = "sezioneallegati";
            nuova.TabIndex = indicetab;
            form.Controls.Add(nuova);
            form.Controls.SetChildIndex(nuova, posizione);
        }

        // The signature goes before the forwarding separator, or failing that before the reply
        // attribution. For example, "Hi" + separator + rest becomes "Hi" + signature + separator +
        // rest. With neither present, it goes at the end.
        string Inseriscifirmafnz(string contenuto, string firma)
        {
            int posizione = contenuto.IndexOf(Invio.Gloseparatoreinoltro, StringComparison.Ordinal);
            if (posizione < 0) { posizione = contenuto.IndexOf(Invio.Gloattribuzionerisposta, StringComparison.Ordinal); }
            return posizione >= 0 ? contenuto.Insert(posizione, firma) : contenuto + firma;
        }

        // Intestazioni, oggetto, allegati, testo e anteprima della firma.
        List<Control> Costruisciformfnz()
        {
            List<Control> righe = new();
            if (conti.Count == 0)
            {
                righe.Add(Componenti.Creaetichettafnz("Nessun account configurato.", null, false,
                    Tema.Glocoloreerrore, DockStyle.Top));
            }
            else
            {
                righe.Add(Componenti.Creasceltacoloratafnz("Da",
                    conti.Select(c => c.Nome.Length > 0 ? c.Nome : c.Indirizzo).ToList(),
                    conti.Select(c => c.Colore != 0 ? Tema.Coloreaccountfnz(c.Colore) : Tema.Glocoloretesto).ToList(),
                    indiceconto, v =>
                    {
                        // The body carries the signature of the account it was written from: it changes with the sender.
                        string vecchiafirma = Invio.Testofirmamailfnz(conti[indiceconto]), nuovafirma = Invio.Testofirmamailfnz(conti[v]);
                        if (vecchiafirma.Length > 0) { testo = testo.Replace(vecchiafirma, nuovafirma); }
                        // Without an old one, the new signature goes where the body field puts it.
                        else if (nuovafirma.Length > 0) { testo = Inseriscifirmafnz(testo, nuovafirma); }
                        indiceconto = v; ridisegnacorpofnz();
                    }));
                // Senza una chiave privata per l'account la firma e la cifratura non
                // possono partire: si mostrano spente e con l'avviso sotto.
                bool hapgp = indiceconto < conti.Count && archivio.Chiaveprivataperaccountfnz(conti[indiceconto].Id) != null;
                if (!hapgp) { firmapgp = false; cifrapgp = false; }
                // La cifratura si accende solo dopo l'avviso che spiega che l'oggetto
                // resta in chiaro.
                righe.Add(Componenti.Creacoppiacampifnz(
                    () => Componenti.Creaopzioneaspuntafnz(firmapgp, "Firma PGP",
                        () => { firmapgp = !firmapgp; ridisegnacorpofnz(); }, hapgp),
                    () => Componenti.Creaopzioneaspuntafnz(cifrapgp, "Cifra PGP",
                        () => { if (!cifrapgp) { Componenti.Mostradialogoconfermafnz(host, "Cifratura PGP", "L'oggetto della mail non viene cifrato e resta leggibile dal server. Attivare comunque la cifratura del corpo?", "Attiva", () => { cifrapgp = true; ridisegnacorpofnz(); }); } else { cifrapgp = false; ridisegnacorpofnz(); } }, hapgp)));
                if (!hapgp)
                {
                    righe.Add(Componenti.Creaetichettafnz("Nessuna chiave PGP configurata per questo account: genera o importa una coppia di chiavi dalle Impostazioni per poter firmare o cifrare.", null, false,
                        Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(10, 0, 10, 6), null, null, true));
                }
            }
            if (errore.Length > 0)
            {
                righe.Add(Componenti.Creaetichettafnz(errore, null, false, Tema.Glocoloreerrore,
                    DockStyle.Top, new Padding(0, 0, 0, 8), null, null, true));
            }
            righe.Add(Componenti.Creacampoconautocompletamentofnz("A", a, v => a = v, b.Focoa));
            righe.Add(Componenti.Creagruppofisarmonicafnz("Cc e Ccn", null, ccnaperta,
                () => { ccnaperta = !ccnaperta; ridisegnacorpofnz(); }, () =>
            {
                List<Control> contenuto = new();
                contenuto.Add(Componenti.Creacampoconautocompletamentofnz("Cc", cc, v => cc = v));
                contenuto.Add(Componenti.Creacampoconautocompletamentofnz("Ccn", ccn, v => ccn = v));
                return Componenti.Creacolonnafnz(contenuto);
            }));
            righe.Add(Componenti.Creacampotestofnz("Oggetto", oggetto, v => oggetto = v));
            if (conti.Count > 0)
            {
                Panel sezione = AllegatiEditor.Costruiscisezioneallegatifnz(host, b, conti, () => indiceconto, coda, tentatilimite, () => testo, v => backgroundterminato = v, ridisegnacorpofnz);
                sezione.Tag = "sezioneallegati";
                righe.Add(sezione);
            }
            // Il marcatore della firma del mittente va tolto dal testo mostrato e
            // rimesso al salvataggio, prima della parte inoltrata o citata se presente.
            string firmamarcatore = Invio.Testofirmamailfnz(indiceconto < conti.Count ? conti[indiceconto] : null);
            // The marker is hidden while editing. For example, a testo of "Ciao" plus the marker
            // is shown as "Ciao".
            string testovisibile = firmamarcatore.Length > 0 ? testo.Replace(firmamarcatore, "") : testo;
            // Campo piu alto: e' il corpo della mail, non un campo breve.
            Testosenzabordo campotesto = new Testosenzabordo
            {
                Text = testovisibile, Multiline = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Top, Height = 240, Font = new Font("Segoe UI", Tema.Glotagliafontcompatta),
                Margin = new Padding(0, 4, 0, 4), BackColor = Tema.Glocoloresfondoinput,
                ForeColor = Tema.Glocoloretesto
            };
            campotesto.TextChanged += (_, _) =>
            {
                // With no signature marker, the text is copied as is.
                if (firmamarcatore.Length == 0) { testo = campotesto.Text; return; }
                // The marker is put back where the signature goes.
                testo = Inseriscifirmafnz(campotesto.Text, firmamarcatore);
            };
            // The cursor is moved to position 0 with retries, because the control may not be able
            // to take focus until it is laid out.
            if (b.Cursorinizio) { Componenti.Forzafococonritentativifnz(campotesto, 0); }
            righe.Add(Componenti.Creacamporadfnz(campotesto, campotesto.Height + 8, DockStyle.Top, new Padding(0, 4, 0, 4)));
            // La firma non compare nel campo ma viene mostrata qui in sola lettura,
            // in una casella di altezza fissa.
            string firmaanteprima = Invio.Firmaaccountfnz(indiceconto < conti.Count ? conti[indiceconto] : null);
            if (firmaanteprima.Length > 0)
            {
                righe.Add(new Label { Text = "Firma", Dock = DockStyle.Top, AutoSize = true,
                    ForeColor = Tema.Glocoloretestoattenuato, BackColor = Color.Transparent,
                    Font = new Font("Segoe UI", Tema.Glotagliafontnota), Margin = new Padding(0, 8, 0, 2) });
                Testosenzabordo firma = new Testosenzabordo
                {
                    Text = AzioniMessaggio.Htmlatestofnz(firmaanteprima), Multiline = true,
                    ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Top,
                    Height = 90, Font = new Font("Segoe UI", Tema.Glotagliafontcompatta), Margin = new Padding(0, 0, 0, 4),
                    BackColor = Tema.Glocoloresfondoinput, ForeColor = Tema.Glocoloretestoattenuato
                };
                righe.Add(Componenti.Creacamporadfnz(firma, firma.Height + 8, DockStyle.Top, new Padding(0, 0, 0, 4)));
            }
            return righe;
        }

        void Elaboracodafnz()
        {
            if (conti.Count == 0) { return; }
            // When the list is not empty, indiceconto is a valid position. It comes from FindIndex
            // clamped to 0 or from the account chooser.
            AllegatiEditor.Elaboracodafnz(host, b, conti[indiceconto], coda, testo, ridisegnacorpofnz);
        }

        // Salvataggio automatico di tutto questo editor. Il timer si ferma da solo se
        // l'editor non e' piu sullo schermo.
        System.Windows.Forms.Timer timerautosalvataggio = new System.Windows.Forms.Timer { Interval = 5000 };
        timerautosalvataggio.Tick += (_, _) =>
        {
            // The timer stops and frees itself once the editor is detached or disposed, so a
            // closed editor never saves again.
            if (radice.Parent == null || radice.IsDisposed)
            {
                timerautosalvataggio.Stop();
                timerautosalvataggio.Dispose();
                return;
            }
            // Nor while the draft is being sent: the send deletes the draft it started from, and a
            // save now would write it back or create a new one.
            if (inviando) { return; }
            Salvaautomaticofnz();
        };
        timerautosalvataggio.Start();

        // Sondaggio periodico: gestisce l'esito dell'invio, aggiorna la sezione allegati
        // quando l'importazione in background e' finita e sonda gli appunti.
        System.Windows.Forms.Timer timersondaggio = new System.Windows.Forms.Timer { Interval = 800 };
        timersondaggio.Tick += (_, _) =>
        {
            // The same self-stop rule applies here, so a closed editor is not polled.
            if (radice.Parent == null || radice.IsDisposed)
            {
                timersondaggio.Stop();
                timersondaggio.Dispose();
                return;
            }
            // Both timers are stopped before leaving. Otherwise an autosave tick could write the
            // just-deleted draft back into the archive.
            if (invioesito == 1)
            {
                // Invio riuscito: si fermano i timer e si esce verso le Mail.
                timersondaggio.Stop();
                timersondaggio.Dispose();
                timerautosalvataggio.Stop();
                timerautosalvataggio.Dispose();
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
                return;
            }
            if (invioesito == 2)
            {
                // The code goes back to 0 so the error is handled once, and a new send can start
                // from a clean state.
                invioesito = 0;
                inviando = false;
                pulsanteinvia.Text = "Invia";
                pulsanteinvia.Enabled = true;
                ridisegnacorpofnz();
                return;
            }
            // Only one action is handled per tick. The clipboard probe waits for the next tick
            // after a send result or an attachment refresh.
            if (backgroundterminato) { backgroundterminato = false; Aggiornasezioneallegatifnz(); return; }
            AllegatiEditor.Sondaappuntifnz(host, () => testo, v => { testo = v; ridisegnacorpofnz(); }, b,
                () => Gloultimolinkpropostoeditor, v => Gloultimolinkpropostoeditor = v);
        };
        timersondaggio.Start();

        radice.Controls.Add(corpocontenitore);
        radice.Controls.Add(intestazione);
        return radice;
    }
}
