/*
 * Builds the message reading screen. The left column holds the action bar, optional previous/next
 * buttons, the header, the sender-verification block, an encryption badge and the attachments; the
 * right panel holds the body, or a placeholder while the body downloads. Costruiscifnz loads the
 * message and defines local closures that share captured state: the current verdict, whether
 * automatic verification has started, and whether a deep check is running. These closures redraw
 * the left column in place. Background work goes through AzioniMessaggio.Lanciasicurofnz, and its
 * results come back through host.BeginInvoke, redrawing only while this message's reading screen
 * is on top of the navigation stack.
 */
namespace PrileRix;

internal static class LettoreHtml
{
    // Override per questa sola sessione, non la preferenza persistita (Impostazioni.Glotemachiaro).
    private static bool? Glooverridetemasessione;

    /// <summary>
    /// Returns the root control of the screen. The ids in contestoids are the ordered list that
    /// previous/next navigation walks. When the message is absent from the archive, a notice screen
    /// is returned before any side effect, so the message is not marked read and no verification
    /// starts.
    /// </summary>
    internal static Control Costruiscifnz(FormPrincipale host, long messaggioid, List<long> contestoids)
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        var corrente = archivio.Messaggioperidfnz(messaggioid);
        if (corrente is null)
        {
            return Componenti.Creaschermatamessaggiofnz(host, "Messaggio non trovato",
                "Il messaggio non e' (ancora) presente. Puo' essere in corso di scaricamento: attendi la sincronizzazione e riprova, oppure e' stato eliminato nel frattempo.");
        }
        // The session override wins over the persisted preference while it is non-null, so every
        // rebuild of this screen reads the theme that the toggle button last chose.
        var contenutochiaro = Glooverridetemasessione ?? Impostazioni.Glotemachiaro;
        // Runs on every build, but only an unread message is marked read, so opening an already
        // read message writes nothing.
        if (!corrente.Letto)
        {
            AzioniMessaggio.Segnalalettofnz(corrente, true);
        }
        // A stored verdict is shown at once and stops Avviaverificamittentefnz from checking this
        // message again.
        Verdetto? verdettocorrente = archivio.Verdettopermessaggiofnz(messaggioid);
        // Both flags are captured by the closures below and live as long as this build of the
        // screen. The first flag stays true even after a failed run, so the automatic check runs
        // at most once per build.
        var verificaavviata = false;
        var verificandoafondo = false;

        var radice = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };
        var colonna = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Tema.Glocoloresfondo,
            Padding = new Padding(12, 8, 12, 10),
        };
        // The left column keeps a fixed width of 460 pixels, and the body panel takes all the
        // remaining width.
        colonna.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 460f));
        colonna.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var pannellosinistro = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo, Margin = new Padding(0, 0, 10, 0) };
        Componenti.Abilitadoppiobufferfnz(pannellosinistro);
        var pannellodestro = new PannelloScheda { Dock = DockStyle.Fill, BackColor = Tema.Glocolorepannello, Padding = new Padding(10), Margin = new Padding(8, 0, 0, 0) };
        colonna.Controls.Add(pannellosinistro, 0, 0);
        colonna.Controls.Add(pannellodestro, 1, 0);
        // The icon is drawn for the opposite of the current theme, that is, for the theme a click
        // switches to.
        var pulsantetema = new IconaBottone((g, r, c) => Icone.Disegnatemafnz(g, r, c, !contenutochiaro), 20) { Margin = new Padding(0, 14, 8, 0) };
        pulsantetema.Click += (_, _) =>
        {
            // Stores the inverse theme, then replaces the current screen instead of pushing a new
            // one. The rebuild picks the override up, and going back does not return to the old
            // theme.
            Glooverridetemasessione = !contenutochiaro;
            Navigazione.Sostituiscifnz(new Schermata.Lettura(messaggioid, contestoids));
            host.Applicaschermatacorrentefnz();
        };
        // The back action clears the override. Moving to other messages with previous/next keeps
        // it, because those buttons replace the screen rather than leaving it.
        var intestazioneschermo = Componenti.Creaintestazioneschermofnz(
            "Lettura messaggio",
            () => { Glooverridetemasessione = null; Navigazione.Indietrofnz(); host.Applicaschermatacorrentefnz(); },
            null,
            null,
            new List<Control> { pulsantetema });
        // Declared as a no-op first so that the lambda assigned next can pass itself as the redraw
        // callback to the action bar, header and attachments.
        Action ridisegnasinistrafnz = () => { };
        ridisegnasinistrafnz = () =>
        {
            // Re-reads the message so that changes made by actions appear, such as the read or
            // flagged state. The first snapshot is used if the message has since left the archive.
            var messaggioattuale = archivio.Messaggioperidfnz(messaggioid) ?? corrente;

            // Layout is suspended while the old children are removed and the new ones are added,
            // so the panel is laid out once instead of once per control.
            pannellosinistro.SuspendLayout();
            Componenti.Svuotafnz(pannellosinistro);
            var barra = Creabarraazionifnz(host, messaggioattuale, ridisegnasinistrafnz,
                () => { Glooverridetemasessione = null; Navigazione.Indietrofnz(); host.Applicaschermatacorrentefnz(); });
            var navigazione = Creabarranavigazionefnz(host, messaggioid, contestoids);
            var pezzi = new List<Control> { IntestazioneLettura.Costruiscifnz(host, messaggioattuale, ridisegnasinistrafnz) };
            // The block appears when verification is active for the account, or when a verdict
            // already exists from an earlier check.
            if (VerificaMittente.Attivafnz(messaggioattuale.Contoid) || verdettocorrente is not null)
            {
                pezzi.Add(VerificaMittente.Costruiscibloccofnz(verdettocorrente, verificandoafondo, messaggioattuale.Contoid, () => Verificaafondorichiestafnz()));
            }
            var badge = Costruiscibadgecrittografiafnz(host, messaggioattuale);
            if (badge is not null)
            {
                pezzi.Add(badge);
            }
            var allegati = AllegatiLettura.Costruiscifnz(host, messaggioattuale, ridisegnasinistrafnz);
            if (allegati is not null)
            {
                pezzi.Add(allegati);
            }
            // WinForms docks the controls added last first. So the action bar goes outermost at
            // the top, the navigation sits below it, and the scrolling column, added first, gets
            // the space they leave.
            pannellosinistro.Controls.Add(Componenti.Creacolonnascorrevolefnz(pezzi));
            if (navigazione is not null)
            {
                pannellosinistro.Controls.Add(navigazione);
            }
            pannellosinistro.Controls.Add(barra);
            pannellosinistro.ResumeLayout();
        };

        // Background callbacks can finish after the user has navigated away. The redraw only
        // happens while the top of the navigation stack is a reading screen for this same message
        // id.
        void Ridisegnasevisibilefnz()
        {
            var superiore = Navigazione.Glopilaschermate[^1];
            if (superiore is Schermata.Lettura lettura && lettura.Messaggioid == messaggioid)
            {
                ridisegnasinistrafnz();
            }
        }

        // Starts only when all of these hold: it has not already started, the body is downloaded,
        // there is no verdict yet, and verification is active for the account. It runs a light
        // check on the downloaded headers and saves that verdict. A deep check then follows when
        // the account setting allows it for the message size.
        void Avviaverificamittentefnz()
        {
            if (verificaavviata || !corrente.Scaricato || verdettocorrente is not null)
            {
                return;
            }
            if (!VerificaMittente.Attivafnz(corrente.Contoid))
            {
                return;
            }
            verificaavviata = true;
            AzioniMessaggio.Lanciasicurofnz("LettoreHtml.Verificamittentefnz", async () =>
            {
                var sorgente = await AzioniMessaggio.Scaricaintestazionifnz(corrente);
                verdettocorrente = VerificaMittente.Verificaleggerafnz(corrente.Mittente, sorgente);
                archivio.Salvaverdettofnz(messaggioid, verdettocorrente);
                // Turns the size in bytes into megabytes for the threshold test. For example,
                // 3,145,728 bytes gives 3,145,728 / 1024 / 1024 = 3.0.
                var megabyte = corrente.Dimensione / 1024d / 1024d;
                if (VerificaMittente.Automaticaafondofnz(corrente.Contoid, megabyte))
                {
                    verificandoafondo = true;
                    // Redraws before the await so the block shows the deep check as running while
                    // it is in progress.
                    host.BeginInvoke(() => Ridisegnasevisibilefnz());
                    // A failed deep check leaves the light verdict, and the block no longer shows it as running.
                    try { verdettocorrente = await VerificaMittente.Verificaafondofnz(corrente.Mittente, sorgente); }
                    catch (Exception) { verificandoafondo = false; host.BeginInvoke(() => Ridisegnasevisibilefnz()); throw; }
                    verificandoafondo = false;
                    // On success, the deep verdict replaces the light one in the archive.
                    archivio.Salvaverdettofnz(messaggioid, verdettocorrente);
                }
                // Marshals the final redraw to the UI thread, because the async lambda may resume
                // off it.
                host.BeginInvoke(() => Ridisegnasevisibilefnz());
            });
        }

        // Runs when the block's button is pressed. The running flag keeps a second press from
        // starting a parallel check. The synchronous redraw shows the running state at once, and
        // the headers are downloaded again for each request.
        void Verificaafondorichiestafnz()
        {
            if (verificandoafondo)
            {
                return;
            }
            verificandoafondo = true;
            ridisegnasinistrafnz();
            AzioniMessaggio.Lanciasicurofnz("LettoreHtml.Verificaafondorichiestafnz", async () =>
            {
                try
                {
                    var sorgente = await AzioniMessaggio.Scaricaintestazionifnz(corrente);
                    verdettocorrente = await VerificaMittente.Verificaafondofnz(corrente.Mittente, sorgente);
                }
                // A failed download or check leaves the verdict as it was, and the button can be pressed again.
                catch (Exception) { verificandoafondo = false; host.BeginInvoke(() => Ridisegnasevisibilefnz()); throw; }
                verificandoafondo = false;
                // The verdict is saved only after a successful deep check. The catch above
                // rethrows after resetting the flag, so a failure saves nothing.
                archivio.Salvaverdettofnz(messaggioid, verdettocorrente);
                host.BeginInvoke(() => Ridisegnasevisibilefnz());
            });
        }

        // The left column is filled before the verification starts, so the screen has content
        // right away and the later callbacks only redraw it.
        ridisegnasinistrafnz();

        Avviaverificamittentefnz();

        // A message whose body is not downloaded gets a placeholder and a background download.
        // When the download finishes, the whole screen is rebuilt with the body.
        if (!corrente.Scaricato)
        {
            var attesa = Componenti.Creaetichettafnz("Scaricamento del messaggio in corso...", null, false, Tema.Glocoloretestoattenuato,
                DockStyle.Fill, null, null, ContentAlignment.MiddleCenter);
            attesa.BackColor = Tema.Glocoloresfondo;
            pannellodestro.Controls.Add(attesa);
            AzioniMessaggio.Lanciasicurofnz("LettoreHtml.Scaricacorpofnz", async () =>
            {
                try
                {
                    await AzioniMessaggio.Scaricacorpofnz(corrente);
                }
                catch (Exception e)
                {
                    // A failed download is only logged, and the placeholder stays.
                    Credenziali.Registralogfnz("LettoreHtml", "scaricocorpo", "errore", e.GetType().Name);
                }
                var superiore = Navigazione.Glopilaschermate[^1];
                // The screen is reapplied only once the body is in the archive: rebuilt without it,
                // it would start the download again, and again for as long as it stays open.
                if (superiore is Schermata.Lettura lettura && lettura.Messaggioid == messaggioid
                    && archivio.Messaggioperidfnz(messaggioid)?.Scaricato == true)
                {
                    host.Applicaschermatacorrentefnz();
                }
            });
        }
        else
        {
            // Once the body is downloaded, the text and HTML bodies go to the web view together
            // with the session override and the account id.
            pannellodestro.Controls.Add(ComponenteWebView.Creafnz(corrente.Corpotesto, corrente.Corpohtml, Glooverridetemasessione, corrente.Contoid));
        }
        radice.Controls.Add(colonna);
        radice.Controls.Add(intestazioneschermo);
        return radice;
    }

    /// <summary>
    /// Gives the display text for an action key. The lista flag only changes the reply-all text:
    /// true gives the long form used as the label, and false gives the short form used as a button
    /// tooltip. An unknown key comes back unchanged, so the result is never null.
    /// </summary>
    private static string? Etichettaazionefnz(string azione, bool lista)
    {
        return azione switch
        {
            "rispondi" => "Rispondi",
            "rispondiatutti" => lista ? "Rispondi a tutti" : "Risp. tutti",
            "inoltra" => "Inoltra",
            "sposta" => "Sposta",
            "elimina" => "Elimina",
            "stampa" => "Stampa",
            "letto" => "Segna letto/non letto",
            "spam" => "Segnala/togli spam",
            "contrassegna" => "Contrassegna",
            "sorgente" => "Visualizza sorgente",
            "esportaeml" => "Esporta .eml",
            _ => azione,
        };
    }

    /// <summary>
    /// Gives the drawer for an action's icon. The read and flagged icons capture the message state
    /// at the moment the bar is built. The bar is rebuilt on each redraw, so after a toggle they
    /// show the new state. An unknown key gets a drawer that paints nothing.
    /// </summary>
    private static Action<Graphics, Rectangle, Color>? Iconaazionefnz(string azione, Messaggio m)
    {
        return azione switch
        {
            "rispondi" => (g, a, c) => Icone.Disegnarispondifnz(g, a, c, false),
            "rispondiatutti" => (g, a, c) => Icone.Disegnarispondifnz(g, a, c, true),
            "inoltra" => Icone.Disegnainoltrafnz,
            "sposta" => Icone.Disegnaspostafnz,
            "elimina" => Icone.Disegnacestinofnz,
            "stampa" => Icone.Disegnastampafnz,
            "letto" => (g, a, c) => Icone.Disegnabustafnz(g, a, c, m.Letto),
            "spam" => Icone.Disegnaspamfnz,
            "contrassegna" => (g, a, c) => Icone.Disegnacontrassegnofnz(g, a, c, m.Contrassegnato),
            "sorgente" or "esportaeml" => Icone.Disegnasorgentefnz,
            _ => (_, _, _) => { },
        };
    }

    /// <summary>
    /// Lists the message account's folders except the one holding the message. Choosing a folder
    /// moves the message and closes the screen. The menu opens at the mouse position, and when no
    /// other folder exists only a notice is shown.
    /// </summary>
    private static void Mostramenuspostafnz(FormPrincipale host, Messaggio m, Action chiusuraschermatafnz)
    {
        // For example, with Inbox, Archive and Trash on the account and the message in Inbox, the
        // menu offers Archive and Trash.
        var cartelle = ArchivioAccesso.Archiviofnz().Elencacartellefnz(m.Contoid).Where(c => c.Id != m.Cartellaid).ToList();
        if (cartelle.Count == 0)
        {
            Componenti.Mostraavvisofnz(host, Tema.Titolofnz(), "Nessuna altra cartella disponibile per questo account.");
            return;
        }
        var menu = new ContextMenuStrip();
        Componenti.Applicatemamenufnz(menu);
        foreach (var cartella in cartelle)
        {
            var voce = new ToolStripMenuItem(cartella.Nomevisibile) { ForeColor = Tema.Glocoloretesto };
            voce.Click += (_, _) =>
            {
                AzioniMessaggio.Spostamessaggiofnz(m, cartella);
                chiusuraschermatafnz();
            };
            menu.Items.Add(voce);
        }
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Runs one action key for the message. The redraw callback refreshes the left column after a
    /// state toggle. The closing callback is used when the message leaves the current view, as with
    /// spam, move or delete.
    /// </summary>
    private static void Eseguiazionefnz(FormPrincipale host, Messaggio m, string azione, Action ridisegnasidebarfnz, Action chiusuraschermatafnz)
    {
        switch (azione)
        {
            case "rispondi":
            case "rispondiatutti":
            case "inoltra":
                var bozza = Invio.Preparabozzafnz(m, azione);
                // The draft is saved with id 0, and the returned id is written back before
                // navigating, so the editor opens a draft that already exists in the archive.
                bozza.Id = ArchivioAccesso.Archiviofnz().Salvabozzafnz(0, bozza.Contoid, Invio.Bozzajsonfnz(bozza));
                // Pushes the editor with Vaifnz instead of replacing the screen, so going back
                // from the editor returns to this message.
                Navigazione.Vaifnz(new Schermata.Editor(bozza.Id, bozza.Contoid, bozza.Cursorinizio, bozza.Focoa));
                host.Applicaschermatacorrentefnz();
                break;
            case "stampa":
                Stampa.Avviastampafnz([m.Id]);
                break;
            case "letto":
                AzioniMessaggio.Segnalalettofnz(m, !m.Letto);
                ridisegnasidebarfnz();
                break;
            case "contrassegna":
                AzioniMessaggio.Segnalacontrassegnofnz(m, !m.Contrassegnato);
                ridisegnasidebarfnz();
                break;
            case "spam":
                // The screen closes only when the spam action reports success. Otherwise the
                // notice explains that the account has no spam folder.
                if (AzioniMessaggio.Azionespamfnz(m))
                {
                    chiusuraschermatafnz();
                }
                else
                {
                    Componenti.Mostraavvisofnz(host, Tema.Titolofnz(), "Impossibile spostare in Spam: cartella non disponibile per questo account.");
                }
                break;
            case "sposta":
                Mostramenuspostafnz(host, m, chiusuraschermatafnz);
                break;
            case "elimina":
                // The confirmation dialog only wraps the same delete call. Without the setting,
                // the message is deleted at once.
                if (Impostazioni.Glorichiedeconfermaelimina)
                {
                    Componenti.Mostradialogoconfermafnz(host, "Elimina",
                        "Eliminare questo messaggio? Viene spostato nel Cestino, se presente.",
                        "Elimina", () => AzioniMessaggio.Eliminaconannullafnz(host, m, chiusuraschermatafnz));
                }
                else
                {
                    AzioniMessaggio.Eliminaconannullafnz(host, m, chiusuraschermatafnz);
                }
                break;
            case "sorgente":
                AzioniMessaggio.Lanciasicurofnz("LettoreHtml.Sorgentefnz", async () =>
                {
                    var sorgente = await AzioniMessaggio.Scaricasorgentefnz(m, false);
                    IntestazioneLettura.Mostratestofnz(host, "Sorgente del messaggio", sorgente);
                });
                break;
            case "esportaeml":
                AzioniMessaggio.Lanciasicurofnz("LettoreHtml.Esportaemlfnz", async () =>
                {
                    var contenuto = await AzioniMessaggio.Scaricaemlfnz(m);
                    if (contenuto is null)
                    {
                        Componenti.Mostraavvisofnz(host, Tema.Titolofnz(), "Impossibile recuperare il messaggio dal server.");
                        return;
                    }
                    // Builds the file name from the subject, or from "messaggio" when the subject
                    // is empty. It trims the name and turns each character that is invalid in a
                    // file name into an underscore. For example, "Re: Q3/Q4" becomes "Re_ Q3_Q4".
                    var nome = (m.Oggetto.Length > 0 ? m.Oggetto : "messaggio").Trim();
                    foreach (var carattere in Path.GetInvalidFileNameChars())
                    {
                        nome = nome.Replace(carattere, '_');
                    }
                    var destinazione = SelettoreFile.Salvaconnomefnz(host, nome + ".eml");
                    // Nothing is written when the save dialog returns no destination.
                    if (destinazione is not null)
                    {
                        SelettoreFile.Salvabytefnz(host, destinazione, contenuto);
                    }
                });
                break;
        }
    }

    /// <summary>
    /// Orders the action keys by the user's setting. Keys listed among the direct buttons become
    /// icon buttons with the short tooltip, and all the others go into an overflow menu. The
    /// "altro" button for that menu is added only when at least one action is left for it. A panel
    /// is always returned.
    /// </summary>
    private static Control? Creabarraazionifnz(FormPrincipale host, Messaggio m, Action ridisegnasidebarfnz, Action chiusuraschermatafnz)
    {
        var chiavi = Impostazioni.Chiaviazioniletturafnz();
        var ordine = Impostazioni.Analizzaordinefnz(Impostazioni.Glordineazionilettura, chiavi);
        // The direct-button setting is a comma-separated list in which empty entries are dropped
        // and spaces trimmed. For example, "rispondi, elimina,," gives rispondi and elimina.
        var diretti = new HashSet<string>(
            Impostazioni.Glopulsantidirettilettura.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        var pannello = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = true,
            BackColor = Color.Transparent
        };

        var azionimenu = new List<AzioneDiretta>();
        var suggerimento = Componenti.Creasuggerimentofnz();
        foreach (var chiave in ordine)
        {
            var azione = new AzioneDiretta
            {
                Chiave = chiave,
                Etichetta = Etichettaazionefnz(chiave, true)!,
                Icona = Iconaazionefnz(chiave, m)!,
                Onclic = () => Eseguiazionefnz(host, m, chiave, ridisegnasidebarfnz, chiusuraschermatafnz),
            };
            if (diretti.Contains(chiave))
            {
                var pulsante = Componenti.Creapulsanteazionefnz(azione);
                suggerimento.SetToolTip(pulsante, Etichettaazionefnz(chiave, false));
                pannello.Controls.Add(pulsante);
            }
            else
            {
                azionimenu.Add(azione);
            }
        }
        if (azionimenu.Count > 0)
        {
            var menu = new ContextMenuStrip();
            Componenti.Applicatemamenufnz(menu);
            foreach (var azione in azionimenu)
            {
                var contenutovoce = Componenti.Creacontenutovocedropdownfnz(azione);
                // The items are hosted controls rather than menu items, so the menu is closed here
                // by hand before the action runs.
                Componenti.Collegaclicfnz(contenutovoce, () =>
                {
                    menu.Close();
                    azione.Onclic();
                });
                menu.Items.Add(new ToolStripControlHost(contenutovoce) { AutoSize = true, Margin = new Padding(4, 2, 4, 2) });
            }
            var pulsantealtro = new IconaBottone(Icone.Disegnaelencofnz, 40);
            Componenti.Applicastileazionefnz(pulsantealtro, "altro");
            // Opens the menu just below the button, aligned with its left edge.
            pulsantealtro.Click += (_, _) => menu.Show(pulsantealtro, new Point(0, pulsantealtro.Height));
            pannello.Controls.Add(pulsantealtro);
        }
        return pannello;
    }

    /// <summary>
    /// Returns null when the context has at most one message, or when this message is not in it.
    /// Moving replaces the current screen, so back leaves reading altogether instead of stepping
    /// through earlier messages.
    /// </summary>
    private static Control? Creabarranavigazionefnz(FormPrincipale host, long messaggioid, List<long> contestoids)
    {
        if (contestoids.Count <= 1)
        {
            return null;
        }
        var indice = contestoids.IndexOf(messaggioid);
        if (indice < 0)
        {
            return null;
        }
        // For context [5, 8, 12] and message 8, previous is 5 and next is 12. For message 5,
        // previous is null, so that button is dimmed and disabled.
        long? precedenteid = indice > 0 ? contestoids[indice - 1] : null;
        long? successivoid = indice < contestoids.Count - 1 ? contestoids[indice + 1] : null;
        var pannello = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4, 0, 4, 0) };
        var precedente = Componenti.Creapulsantetestofnz("< Precedente", precedenteid is null ? Tema.Glocoloretestoattenuato : Tema.Glocoloreaccento, () =>
        {
            if (precedenteid is not { } destinazione)
            {
                return;
            }
            Navigazione.Sostituiscifnz(new Schermata.Lettura(destinazione, contestoids));
            host.Applicaschermatacorrentefnz();
        });
        precedente.Enabled = precedenteid is not null;
        precedente.Dock = DockStyle.Left;
        var successivo = Componenti.Creapulsantetestofnz("Successivo >", successivoid is null ? Tema.Glocoloretestoattenuato : Tema.Glocoloreaccento, () =>
        {
            if (successivoid is not { } destinazione)
            {
                return;
            }
            Navigazione.Sostituiscifnz(new Schermata.Lettura(destinazione, contestoids));
            host.Applicaschermatacorrentefnz();
        });
        successivo.Enabled = successivoid is not null;
        successivo.Dock = DockStyle.Right;
        pannello.Controls.Add(successivo);
        pannello.Controls.Add(precedente);
        return pannello;
    }

    /// <summary>
    /// Returns null when the encryption engine reports no type, which it does with an empty string.
    /// Otherwise it shows a coloured dot with a label for the type. A PGP signature adds a verify
    /// button, and PGP encryption adds a decrypt button; the S/MIME types get only the label.
    /// </summary>
    private static Control? Costruiscibadgecrittografiafnz(FormPrincipale host, Messaggio m)
    {
        var tipo = MotoreCifratura.Tipocrittografiadamessaggiofnz(m);
        if (tipo.Length == 0)
        {
            return null;
        }
        var pannello = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(14, 2, 14, 6),
        };
        var riga = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        var punto = new Panel { Width = 10, Height = 10, Margin = new Padding(0, 5, 6, 0), BackColor = Tema.Glocoloreavviso };
        var etichetta = Componenti.Creaetichettafnz(tipo switch
        {
            "pgp-firma" => "Messaggio con firma PGP (testo inline)",
            "pgp-cifra" => "Messaggio cifrato PGP",
            "smime-firma" => "Messaggio con firma S/MIME (non supportato)",
            "smime-cifra" => "Messaggio cifrato S/MIME (non supportato)",
            _ => "Crittografia rilevata",
        });
        etichetta.Padding = new Padding(0, 2, 0, 0);
        riga.Controls.Add(punto);
        riga.Controls.Add(etichetta);
        pannello.Controls.Add(riga);
        if (tipo == "pgp-firma")
        {
            var verifica = Componenti.Creapulsantetestofnz("Verifica firma", Tema.Glocoloreaccento, () =>
            {
                // The plain-text body is preferred, and the HTML body is used only when the text
                // body is empty.
                var testo = m.Corpotesto.Length > 0 ? m.Corpotesto : m.Corpohtml;
                var inizio = testo.IndexOf("-----BEGIN PGP SIGNED MESSAGE-----", StringComparison.OrdinalIgnoreCase);
                var fine = testo.IndexOf("-----BEGIN PGP SIGNATURE-----", StringComparison.OrdinalIgnoreCase);
                // Both markers must be present, and the signature marker must come after the
                // header marker.
                if (inizio < 0 || fine < 0 || fine <= inizio)
                {
                    Componenti.Mostraavvisofnz(host, "Verifica firma", "Formato della firma non riconosciuto.");
                    return;
                }
                // Points at the newline that ends the line after the header marker, which in
                // cleartext form is normally the armor header line; Trim then drops the blank
                // separator line. If there is no such newline, the signed text starts at the
                // marker itself.
                var finerighe = testo.IndexOf('\n', testo.IndexOf('\n', inizio) + 1);
                var partenza = finerighe >= 0 ? finerighe : inizio;
                // A cleartext signature covers the text without its dash-escaping ("- " before a line
                // that starts with "-") and without the spaces at the end of each line.
                var corpofirmato = string.Join("\n", testo[partenza..fine].Trim().Split('\n')
                    .Select(linea => (linea.StartsWith("- ") ? linea[2..] : linea).TrimEnd()));
                // The signature block runs from its marker to the end of the body.
                var bloccofirma = testo[fine..];
                AzioniMessaggio.Lanciasicurofnz("LettoreHtml.Verificafirmapgpfnz", async () =>
                {
                    // Only the bare address is taken from the sender and passed as the expected
                    // signer.
                    var (stato, motivo) = await MotoreCifratura.Verificafirmaingressofnz(corpofirmato, bloccofirma, Rubrica.Soloindirizzofnz(m.Mittente));
                    // Green means a valid signature with a trusted key. Yellow with the
                    // untrusted-key reason means a valid signature but an untrusted key. Any other
                    // yellow means the signature could not be verified, and every other state is
                    // reported as an invalid signature.
                    var esito = (stato, motivo) switch
                    {
                        ("verde", _) => "Firma valida e chiave fidata.",
                        ("giallo", "chiavenonfidata") => "Firma valida ma chiave non fidata.",
                        ("giallo", _) => "Firma non verificabile.",
                        _ => "Firma non valida.",
                    };
                    // The result is shown through BeginInvoke because the verification may
                    // complete off the UI thread.
                    host.BeginInvoke(() => Componenti.Mostraavvisofnz(host, "Verifica firma", esito));
                });
            });
            pannello.Controls.Add(verifica);
        }
        else if (tipo == "pgp-cifra")
        {
            var decifra = Componenti.Creapulsantetestofnz("Decifra", Tema.Glocoloreaccento, () =>
            {
                // The whole body is passed to the engine, which receives the account id to pick
                // the key.
                var testocompleto = m.Corpotesto.Length > 0 ? m.Corpotesto : m.Corpohtml;
                AzioniMessaggio.Lanciasicurofnz("LettoreHtml.Deciframessaggiofnz", async () =>
                {
                    var decifrato = await MotoreCifratura.Deciframessaggiofnz(testocompleto, m.Contoid);
                    host.BeginInvoke(() =>
                    {
                        // A null result from the engine is reported as a failure, and no decrypted
                        // text is shown.
                        if (decifrato is null)
                        {
                            Componenti.Mostraavvisofnz(host, "Decifra", "Decifratura non riuscita: chiave privata assente o messaggio non cifrato per questo account.");
                            return;
                        }
                        IntestazioneLettura.Mostratestofnz(host, "Messaggio decifrato", decifrato);
                    });
                });
            });
            pannello.Controls.Add(decifra);
        }
        return pannello;
    }
}
