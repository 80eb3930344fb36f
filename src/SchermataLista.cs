/*
 * Builds the message list for one folder or, when the folder id is 0, the unified inbox of every
 * account, and returns it to the host form as a tree of WinForms controls. Two pieces of static
 * state outlive each build: how many messages to load for each account and folder pair, and which
 * message ids are selected. Every user action changes that state or the navigation and then asks
 * the host to reapply the current screen. Changes therefore show up through that reapplication,
 * never by editing the controls already built. A timer started with each build polls the sync
 * progress and triggers one reapplication once the syncs have finished.
 */
namespace PrileRix;

// =============================================================================
// SchermataLista.cs - la lista dei messaggi.
// -----------------------------------------------------------------------------
// Mostra i messaggi di una cartella (o di tutti gli account se cartellaid=0).
// Compila la lista a blocchi di 100 elementi per non creare migliaia di
// controlli.
// =============================================================================
internal static class SchermataLista
{
    // Stato della lista: quanti elementi mostrare (a blocchi di 100) e quali
    // messaggi sono selezionati.
    private static readonly Dictionary<string, int> Glolimiteliste = new Dictionary<string, int>();
    /// <summary>
    /// Ids of the selected messages. Selection mode is on whenever this list is non-empty, and
    /// every build reads it again.
    /// </summary>
    private static readonly List<long> Gloselezionati = new List<long>();
    /// <summary>
    /// Key of the list that the current selection belongs to. Each build compares it with its own
    /// key.
    /// </summary>
    private static string Gloselezionechiave = "";

    // Larghezza della colonna data, misurata una volta sola.
    internal static readonly int Glolarghezzacolonnadata = TextRenderer.MeasureText("21/11/2025", new Font("Segoe UI", Tema.Glotagliafontnota)).Width + 14;

    // Chiave dello stato della lista per un determinato conto e cartella.
    private static string Chiavelistafnz(long contoid, long cartellaid)
    {
        // Account 3 with folder 12 gives "3:12", and the unified inbox built with account 0 and
        // folder 0 gives "0:0". Each pair keeps its own limit.
        return contoid + ":" + cartellaid;
    }

    // --- Schermata lista --------------------------------------------------- //

    internal static Control Costruiscifnz(FormPrincipale host, long contoid, long cartellaid)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        string chiavelista = Chiavelistafnz(contoid, cartellaid);
        // Only one selection exists at a time, while limits are kept for each key. Rebuilding the
        // same list keeps the selection, and opening another list drops it.
        if (chiavelista != Gloselezionechiave)
        {
            // Contenuto diverso: la selezione precedente non vale piu'.
            Gloselezionati.Clear();
            Gloselezionechiave = chiavelista;
        }
        // A list seen for the first time starts at 100. Only the "Mostra altre" button changes
        // this value afterwards, so a list that was expanded stays expanded when the user comes
        // back to it.
        if (!Glolimiteliste.ContainsKey(chiavelista))
        {
            Glolimiteliste[chiavelista] = 100;
        }
        int limite = Glolimiteliste[chiavelista];
        // Folder 0 always reads the unified list, whatever contoid is. The limit caps how many
        // messages are loaded.
        List<Messaggio> messaggi = cartellaid == 0
            ? archivio.Elencamessaggiunificatifnz(limite, 0)
            : archivio.Elencamessaggifnz(cartellaid, limite, 0);
        // Maps account id to colour. It colours the sender text in the unified view and the
        // progress bar in the timer below.
        Dictionary<long, int> coloriconti = archivio.Elencacontifnz().ToDictionary(c => c.Id, c => c.Colore);
        // Righe d'anteprima effettive per conto: il valore del conto o, senza,
        // quello globale delle Preferenze.
        Dictionary<long, int> cacherighe = messaggi.Select(m => m.Contoid).Distinct()
            .ToDictionary(id => id, id => Impostazioni.Leggiintdoppiofnz("righeanteprima", Impostazioni.Glorigheanteprima, id));
        // I verdetti di verifica del mittente servono a disegnare, nelle righe
        // della lista, il pallino accanto al mittente: consultati una volta sola.
        Dictionary<long, Verdetto> verdetti = archivio.Verdettipermessaggifnz(messaggi.Select(m => m.Id).ToList());
        // With no folder the title falls back to the unified inbox label.
        Cartella? cartella = cartellaid != 0 ? archivio.Cartellaperidfnz(cartellaid) : null;
        string titolo = cartella?.Nomevisibile ?? "Posta in arrivo di tutti gli account";
        // An accent is used only when a specific account is given and its colour is non-zero. Zero
        // counts as "no colour" here and in the other colour lookups.
        Color? accento = contoid != 0
            ? archivio.Contoperidfnz(contoid)?.Colore is int ci && ci != 0 ? Color.FromArgb(ci) : null
            : null;
        // Only selected messages that are among the loaded ones reach the selection bar actions.
        // The header instead counts every id in Gloselezionati.
        List<Messaggio> selezionemessaggi = messaggi.Where(m => Gloselezionati.Contains(m.Id)).ToList();
        bool inselezione = Gloselezionati.Count > 0;
        // The folder counts as complete only when the server total is known (above 0) and the
        // local count has reached it. For example, 250 of 250 hides "Scarica tutta la cartella",
        // while a server total of 0 keeps it shown.
        bool cartellacompleta = cartella != null && cartella.Totaleserver > 0
            && archivio.Contamessaggicartellafnz(cartellaid) >= cartella.Totaleserver;

        // Pulsanti d'azione in fondo all'intestazione (Cerca, Aggiorna, e
        // Scarica a cartella intera quando non e' gia' tutta scaricata).
        List<Control> azionicontrollo = new List<Control>
        {
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "cerca", Etichetta = "Cerca", Icona = Icone.Disegnacercafnz, Onclic = () => { Navigazione.Vaifnz(new Schermata.Ricerca()); host.Applicaschermatacorrentefnz(); } }),
            Componenti.Creaspaziopulsanteazionefnz(),
            Componenti.Creapulsanteazionefnz(new AzioneDiretta { Chiave = "aggiorna", Etichetta = "Aggiorna", Icona = Icone.Disegnaaggiornafnz, Onclic = () => AzioniMessaggio.Lanciasicurofnz("Aggiornalistafnz", async () =>
            {
                // In the unified view each account is synced in turn, and each sync is awaited
                // before the next one starts.
                if (contoid == 0)
                {
                    foreach (Account c in archivio.Elencacontifnz())
                    {
                        await Sincronizzazione.Sincronizzaaccountfnz(c.Id);
                    }
                }
                else
                {
                    await Sincronizzazione.Sincronizzaaccountfnz(contoid);
                }
            }) })
        };
        // The download-all button is never offered in the unified view or for a folder that is
        // already complete.
        if (cartellaid != 0 && !cartellacompleta)
        {
            azionicontrollo.Add(Componenti.Creaspaziopulsanteazionefnz());
            azionicontrollo.Add(Componenti.Creapulsanteazionefnz(new AzioneDiretta
            {
                Chiave = "scaricatutto",
                Etichetta = "Scarica tutta la cartella",
                Icona = Icone.Disegnascaricafnz,
                Onclic = () => Componenti.Mostradialogoconfermafnz(host, "Scarica tutta la cartella",
                    "Scaricare TUTTI i messaggi di questa cartella, oltre il limite impostato nelle preferenze? Puo' richiedere tempo e consumare dati.", "Scarica",
                    () => AzioniMessaggio.Lanciasicurofnz("Scaricacartellacompletafnz", () =>
                        Sincronizzazione.Scaricacartellacompletafnz(contoid, cartellaid)))
            }));
        }

        // In selection mode the title becomes a counter such as "3 selez.". The back action pops
        // the navigation and reapplies.
        Panel intestazione = Componenti.Creaintestazioneschermofnz(inselezione ? Gloselezionati.Count + " selez." : titolo,
            () =>
            {
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
            }, accento, null, azionicontrollo);

        // Barra di sincronizzazione ed etichetta di avanzamento dello scaricamento.
        BarraSincronizzazione barrasincronizzazione = new BarraSincronizzazione();
        // The label starts empty, and the timer below fills it while a download is running.
        Label etichettaavanzamento = Componenti.Creaetichettafnz("", null, false, null, DockStyle.Top, null, null, ContentAlignment.MiddleLeft);
        etichettaavanzamento.Height = 22;
        etichettaavanzamento.Padding = new Padding(8, 0, 0, 0);
        etichettaavanzamento.BackColor = Tema.Glocoloresfondo;

        List<Control> righe = new List<Control>();
        // An empty list shows only the placeholder row, without the "Mostra altre" button.
        if (messaggi.Count == 0)
        {
            righe.Add(Componenti.Crearigaelencofnz("Nessun messaggio.", null, colore: Tema.Glocoloretestoattenuato));
        }
        else
        {
            foreach (Messaggio m in messaggi)
            {
                righe.Add(Crearigamessaggiofnz(host, messaggi, m, cartellaid, coloriconti, cacherighe, inselezione, verdetti));
            }
            // Reaching the limit suggests more messages exist. With limit 100 and 100 loaded, the
            // button appears, and a click raises the limit to 200 and reapplies. If exactly 100
            // exist, the next load returns 100 of 200, and the button disappears.
            if (messaggi.Count >= limite)
            {
                Button altre = Componenti.Creapulsantetestofnz(" Mostra altre", Tema.Glocoloreaccento, () =>
                {
                    // Uses the limite captured in this build, so clicking twice before a rebuild
                    // still sets the same value.
                    Glolimiteliste[chiavelista] = limite + 100;
                    host.Applicaschermatacorrentefnz();
                });
                altre.Dock = DockStyle.Top;
                righe.Add(altre);
            }
        }

        Panel colonna = Componenti.Creacolonnascorrevolefnz(righe);
        // Five rows when the selection bar is present, otherwise four. The riga counter pushes the
        // header, bars and list down one row when the selection bar takes row 0.
        TableLayoutPanel radice = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = inselezione ? 5 : 4, BackColor = Tema.Glocoloresfondo };
        int riga = 0;
        if (inselezione)
        {
            // Deletes each loaded selected message, clears the selection and reapplies. The
            // confirmation dialog and the direct path share this action.
            Action eliminaselezione = () =>
            {
                foreach (Messaggio m in selezionemessaggi)
                {
                    AzioniMessaggio.Eliminamessaggioserverfnz(m);
                }
                Gloselezionati.Clear();
                host.Applicaschermatacorrentefnz();
            };
            // This 40-pixel style is added before the others so that it belongs to row 0, where
            // the selection bar goes.
            radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            radice.Controls.Add(Creabarraselezionefnz(host, selezionemessaggi, () =>
            {
                // When confirmation is required, the same delete action is handed to the dialog.
                // The return stops it from also running at once.
                if (Impostazioni.Glorichiedeconfermaelimina)
                {
                    Componenti.Mostradialogoconfermafnz(host, "Elimina",
                        "Eliminare " + selezionemessaggi.Count + " messaggi? Vengono spostati nel Cestino, se presente.", "Elimina",
                        eliminaselezione);
                    return;
                }
                eliminaselezione();
            }, () =>
            {
                Gloselezionati.Clear();
                host.Applicaschermatacorrentefnz();
            }), 0, riga++);
        }
        // Fixed heights for the header (68), the sync bar (4) and the progress label (22); the
        // list takes the rest.
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 4));
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        radice.Controls.Add(intestazione, 0, riga++);
        radice.Controls.Add(barrasincronizzazione, 0, riga++);
        radice.Controls.Add(etichettaavanzamento, 0, riga++);
        radice.Controls.Add(colonna, 0, riga);

        // --- Aggiornamenti ------------------------------------------------------
        // Ogni 200 ms aggiorna barra ed etichetta di avanzamento, colorate con
        // il colore del conto in scaricamento, e ridisegna la lista quando le
        // sincronizzazioni sono terminate.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        // Snapshot of the sync update counter at build time. The timer rebuilds only if this
        // counter has moved.
        int aggiornamentoiniziale = Sincronizzazione.Gloaggiornamento;
        int cicliinattivoconsecutivi = 0;
        timer.Tick += (_, _) =>
        {
            // Once the host replaces the screen, radice is detached or disposed. The timer then
            // stops and disposes itself, so timers from earlier builds do not keep polling.
            if (radice.Parent == null || radice.IsDisposed)
            {
                timer.Stop();
                timer.Dispose();
                return;
            }
            // Uses the colour of the account being downloaded if it is known and non-zero,
            // otherwise Tema.Glocolorenota. coloriconti holds every account, so this also works in
            // a single-folder view.
            Color coloreavanzamento = coloriconti.TryGetValue(Sincronizzazione.Gloavanzamentoscarico.Contoid, out int coloreconto) && coloreconto != 0
                ? Color.FromArgb(coloreconto) : Tema.Glocolorenota;
            etichettaavanzamento.ForeColor = coloreavanzamento;
            barrasincronizzazione.Impostastatofnz(Sincronizzazione.Glosincronizzazioneattiva, coloreavanzamento);
            etichettaavanzamento.Text = Sincronizzazione.Gloavanzamentoscarico.Incorso
                ? Utilita.Testoavanzamentoscaricofnz(Sincronizzazione.Gloavanzamentoscarico) : "";
            // Ridisegno solo se per qualche ciclo nessuna sincronizzazione e'
            // risultata attiva e il contatore degli aggiornamenti e' cambiato.
            cicliinattivoconsecutivi = Sincronizzazione.Glosincronizzazioneattiva ? 0 : cicliinattivoconsecutivi + 1;
            // For example, three ticks in a row with no active sync (about 600 ms) and a counter
            // that differs from the snapshot stop this timer and reapply. If the counter is
            // unchanged, polling goes on. The timer is stopped first so that the new build's timer
            // is the only one left.
            if (cicliinattivoconsecutivi >= 3 && Sincronizzazione.Gloaggiornamento != aggiornamentoiniziale)
            {
                timer.Stop(); timer.Dispose();
                host.Applicaschermatacorrentefnz();
            }
        };
        timer.Start();
        return radice;
    }

    // Barra delle azioni sui messaggi selezionati: annulla, contatore, e a
    // destra elimina, stampa, spam, contrassegna e letto/non letto.
    internal static Control Creabarraselezionefnz(FormPrincipale host, List<Messaggio> selezionemessaggi,
        Action alleliminarefnz, Action dopoazionefnz)
    {
        // Both flags are true only for a non-empty selection where every message agrees. With 2
        // read and 1 unread, tuttiletti is false, so the envelope marks all three read. With all
        // three read, it marks them all unread. The flag works the same way.
        bool tuttiletti = selezionemessaggi.Count > 0 && selezionemessaggi.All(m => m.Letto);
        bool tutticontrassegnati = selezionemessaggi.Count > 0 && selezionemessaggi.All(m => m.Contrassegnato);
        Panel barra = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Tema.Glocolorepannello, Padding = new Padding(8, 4, 8, 4) };
        FlowLayoutPanel sinistra = new FlowLayoutPanel { Dock = DockStyle.Left, FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        IconaBottone annulla = new IconaBottone(Icone.Disegnaxfnz, 24) { Colore = Tema.Glocoloretesto };
        // In Costruiscifnz, dopoazionefnz clears the selection and reapplies. The spam, flag and
        // read actions call it too, so they also end selection mode.
        annulla.Click += (_, _) => dopoazionefnz();
        sinistra.Controls.Add(annulla);
        Label contatore = Componenti.Creaetichettafnz(selezionemessaggi.Count + " selezionati");
        contatore.Padding = new Padding(6, 5, 0, 0);
        sinistra.Controls.Add(contatore);

        FlowLayoutPanel icone = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false };
        IconaBottone elimina = new IconaBottone(Icone.Disegnacestinofnz, 24) { Colore = Tema.Glocoloretesto };
        Componenti.Applicastileazionefnz(elimina, "elimina");
        // What deleting does, and whether it asks for confirmation, is left to the caller.
        elimina.Click += (_, _) => alleliminarefnz();
        IconaBottone stampa = new IconaBottone(Icone.Disegnastampafnz, 24) { Colore = Tema.Glocoloretesto };
        Componenti.Applicastileazionefnz(stampa, "stampa");
        // Printing takes the ids and does not call dopoazionefnz, so the selection stays.
        stampa.Click += (_, _) => Stampa.Avviastampafnz(selezionemessaggi.Select(m => m.Id).ToList());
        IconaBottone spam = new IconaBottone(Icone.Disegnaspamfnz, 24) { Colore = Tema.Glocoloretesto };
        Componenti.Applicastileazionefnz(spam, "spam");
        spam.Click += (_, _) =>
        {
            // Ogni messaggio selezionato e' segnato spam con lo stesso
            // criterio del singolo.
            foreach (Messaggio m in selezionemessaggi)
            {
                AzioniMessaggio.Azionespamfnz(m);
            }
            dopoazionefnz();
        };
        // The flag icon shows the filled state only when every selected message is flagged.
        IconaBottone contrassegna = new IconaBottone((g, area, colore) => Icone.Disegnacontrassegnofnz(g, area, colore, tutticontrassegnati), 24) { Colore = Tema.Glocoloretesto };
        Componenti.Applicastileazionefnz(contrassegna, "contrassegna");
        contrassegna.Click += (_, _) =>
        {
            foreach (Messaggio m in selezionemessaggi)
            {
                AzioniMessaggio.Segnalacontrassegnofnz(m, !tutticontrassegnati);
            }
            dopoazionefnz();
        };
        IconaBottone busta = new IconaBottone((g, area, colore) => Icone.Disegnabustafnz(g, area, colore, tuttiletti), 24) { Colore = Tema.Glocoloretesto };
        busta.Click += (_, _) =>
        {
            foreach (Messaggio m in selezionemessaggi)
            {
                AzioniMessaggio.Segnalalettofnz(m, !tuttiletti);
            }
            dopoazionefnz();
        };
        // Ordine e pulsanti diretti scelti nelle impostazioni, come nella barra di lettura: le altre azioni stanno nel
        // menu Altro. Il flusso va da destra, quindi si aggiunge dall'ultima.
        var pulsanti = new Dictionary<string, IconaBottone> { ["elimina"] = elimina, ["stampa"] = stampa, ["spam"] = spam, ["contrassegna"] = contrassegna, ["letto"] = busta };
        // Comma-separated keys with empty entries dropped and spaces trimmed. For example,
        // "elimina, letto" gives {"elimina", "letto"}.
        var diretti = new HashSet<string>(Impostazioni.Glopulsantidirettilista.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Each key in ordine is later used to look up a button in pulsanti.
        List<string> ordine = Impostazioni.Analizzaordinefnz(Impostazioni.Glordineazionilista, Impostazioni.Chiaviazionilistafnz());
        var menu = new ContextMenuStrip();
        Componenti.Applicatemamenufnz(menu);
        // Each key that is not direct becomes a menu entry. The entry presses the matching button
        // through Premifnz and so reuses its click handler, even though that button is never
        // placed in the bar.
        foreach (string chiave in ordine.Where(c => !diretti.Contains(c)))
            menu.Items.Add(ImpostazioniAzioni.Etichettaazionefnz(chiave, true), null, (_, _) => pulsanti[chiave].Premifnz()).ForeColor = Tema.Glocoloretesto;
        // "Altro" is added only when the menu has entries. It is added first to the right-to-left
        // flow, so it sits at the far right.
        if (menu.Items.Count > 0)
        {
            IconaBottone altro = new IconaBottone(Icone.Disegnaelencofnz, 24) { AccessibleName = "Altro" };
            Componenti.Applicastileazionefnz(altro, "altro");
            altro.Click += (_, _) => menu.Show(altro, new Point(0, altro.Height));
            icone.Controls.Add(altro);
        }
        // Reversed because the first control added to a right-to-left flow sits rightmost. For
        // example, with ordine [elimina, stampa, letto] all direct, left to right the bar reads
        // elimina, stampa, letto, then Altro if present.
        foreach (string chiave in ordine.Where(diretti.Contains).Reverse())
        {
            pulsanti[chiave].AccessibleName = ImpostazioniAzioni.Etichettaazionefnz(chiave, true);
            icone.Controls.Add(pulsanti[chiave]);
        }
        // The counter group docks left and the icon group docks right.
        barra.Controls.Add(sinistra);
        barra.Controls.Add(icone);
        return barra;
    }

    // Prima riga di una riga messaggio: pallino di non letto, icona del
    // contrassegno (visibile se attivo), mittente, pallino di firma e data.
    private static TableLayoutPanel Crearigasuperioremessaggiofnz(Messaggio m, Color coloretesto,
        bool selezionato, Verdetto? verdetto)
    {
        TableLayoutPanel gsup = new TableLayoutPanel { Dock = DockStyle.Top, Height = 24, ColumnCount = 5, RowCount = 1, BackColor = Color.Transparent };
        gsup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 14)); // pallino di non letto
        gsup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 18)); // spazio dell'icona del contrassegno
        gsup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); // spazio testo del mittente
        gsup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12)); // spazio di spunta della firma
        gsup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Glolarghezzacolonnadata)); // spazio per data
        // A read message gets a transparent dot rather than no dot, so the column keeps its width
        // and senders stay aligned.
        Panel pallinononletto = new Panel { Width = 8, Height = 8, Margin = new Padding(0, 6, 0, 0), BackColor = m.Letto ? Color.Transparent : Tema.Glocoloreaccento };
        // The flag icon is disabled so it only displays. When it is hidden its 18-pixel column is
        // still reserved.
        IconaBottone contrassegno = new IconaBottone((g, area, colore) => Icone.Disegnacontrassegnofnz(g, area, colore, m.Contrassegnato), 16) { Colore = Tema.Glocoloreaccento, Enabled = false, Visible = m.Contrassegnato, Paddinginterno = 0 };
        // The "[x] " prefix is how a selected row is marked. Unread senders are bold.
        Label mittente = new Label { Text = (selezionato ? "[x] " : "") + Utilita.Nomebrevemittentefnz(m.Mittente), ForeColor = coloretesto, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", Tema.Glotagliafontnormale, m.Letto ? FontStyle.Regular : FontStyle.Bold), AutoEllipsis = true, UseCompatibleTextRendering = true, BackColor = Color.Transparent };
        // The verdict may be null when the message has none.
        Control puntinofirma = VerificaMittente.Creapuntinofnz(verdetto);
        puntinofirma.Margin = new Padding(0, 8, 0, 0);
        Label data = new Label { Text = Utilita.Formatadatabrevefnz(m.Dataora), ForeColor = coloretesto, Font = new Font("Segoe UI", Tema.Glotagliafontnota), AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, UseCompatibleTextRendering = true, BackColor = Color.Transparent };
        gsup.Controls.Add(pallinononletto, 0, 0);
        gsup.Controls.Add(contrassegno, 1, 0);
        gsup.Controls.Add(mittente, 2, 0);
        gsup.Controls.Add(puntinofirma, 3, 0);
        gsup.Controls.Add(data, 4, 0);
        return gsup;
    }

    // Una riga messaggio: riga superiore, oggetto ed eventuale anteprima (fino
    // a tre righe). Il clic apre il messaggio o, in selezione, lo seleziona;
    // il tasto destro avvia la selezione; lo scorrimento lo elimina.
    private static Control Crearigamessaggiofnz(FormPrincipale host, List<Messaggio> messaggi, Messaggio m, long cartellaid, Dictionary<long, int> coloriconti, Dictionary<long, int> cacherighe, bool inselezione, Dictionary<long, Verdetto> verdetti)
    {
        // Read once at build time. A change in selection shows only after the host reapplies the
        // screen.
        bool selezionato = Gloselezionati.Contains(m.Id);
        // Colore per conto: nella posta in arrivo unificata ogni account
        // ha il suo; in una cartella singola resta quello neutro.
        Color coloretesto = cartellaid == 0 && coloriconti.TryGetValue(m.Contoid, out int colore) && colore != 0 ? Color.FromArgb(colore) : Tema.Glocoloretesto;
        // Righe d'anteprima di questo messaggio oltre mittente e oggetto.
        int righeextra = Math.Max(0, Math.Min(3, (cacherighe.TryGetValue(m.Contoid, out int righe) ? righe : Impostazioni.Glorigheanteprima) - 2));
        // An empty preview drops the preview area, and the row keeps the base height of 62.
        bool conanteprima = righeextra > 0 && m.Anteprima.Length > 0;
        int altezza = 62 + (conanteprima ? righeextra * 16 : 0);
        FontStyle peso = m.Letto ? FontStyle.Regular : FontStyle.Bold;
        // The row builder is passed as a function, together with the swipe delete action, its
        // confirmation texts and the row height.
        return Componenti.Crearigaconswipeeliminafnz(() =>
        {
            // Controls docked Top stack with the last one added on top. Adding preview, then
            // subject, then the upper line shows the upper line first and the preview last.
            Panel riga = new Panel();
            riga.BackColor = m.Letto ? Tema.Glocoloresfondo : Tema.Glocolorepannello;
            riga.Padding = new Padding(14, 8, 14, 8);
            if (conanteprima)
            {
                Label anteprima = new Label { Text = m.Anteprima, ForeColor = coloretesto, Dock = DockStyle.Top, Height = righeextra * 16, AutoEllipsis = true, UseCompatibleTextRendering = true, BackColor = Color.Transparent };
                riga.Controls.Add(anteprima);
            }
            Label oggetto = new Label { Text = (m.Conallegati ? "[allegati] " : "") + (m.Oggetto.Length > 0 ? m.Oggetto : "(senza oggetto)"), ForeColor = coloretesto, Font = new Font("Segoe UI", Tema.Glotagliafontnormale, peso), Dock = DockStyle.Top, Height = 22, AutoEllipsis = true, UseCompatibleTextRendering = true, BackColor = Color.Transparent };
            riga.Controls.Add(oggetto);
            TableLayoutPanel gsup = Crearigasuperioremessaggiofnz(m, coloretesto, selezionato, verdetti.TryGetValue(m.Id, out Verdetto? verdetto) ? verdetto : null);
            riga.Controls.Add(gsup);
            // In selection mode a click toggles the id: Remove returns false when the id is
            // absent, and then it is added. Otherwise the message opens.
            Componenti.Collegaclicfnz(riga, () =>
            {
                if (inselezione)
                {
                    if (!Gloselezionati.Remove(m.Id))
                    {
                        Gloselezionati.Add(m.Id);
                    }
                }
                else
                {
                    // The reading screen receives the Ids of the loaded list in display order, so
                    // the reader can move to the previous or next message.
                    Navigazione.Vaifnz(new Schermata.Lettura(m.Id, messaggi.Select(x => x.Id).ToList()));
                }
                host.Applicaschermatacorrentefnz();
            }, null);
            // A right click only adds to the selection and never removes from it. Reapplying
            // afterwards turns on selection mode.
            riga.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Right && !Gloselezionati.Contains(m.Id))
                {
                    Gloselezionati.Add(m.Id);
                    host.Applicaschermatacorrentefnz();
                }
            };
            return riga;
        }, () => AzioniMessaggio.Eliminaconannullafnz(host, m, host.Applicaschermatacorrentefnz),
            "Eliminare?", "Il messaggio sara' spostato nel Cestino.", altezza, true);
    }
}
