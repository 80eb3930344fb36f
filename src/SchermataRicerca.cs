/*
 * Builds the mail search screen, whose whole state lives in local variables captured by nested
 * functions, and rebuilds its entire body through Ridisegnacorpofnz after every change. At build
 * time the archive's accounts and folders become a flat list of scope options, grouped per account
 * for the accordion. Pressing Cerca resets the progress state, hands Cercafnz to
 * AzioniMessaggio.Lanciasicurofnz and starts a 400 ms timer that redraws until inesecuzione turns
 * false. Cercafnz runs a local and/or online search for each chosen scope, merging the ids into
 * one set and reloading the shown list without the deleted ones. Selecting rows switches the
 * screen into selection mode with a bar that can delete them.
 */
using System.Globalization;

namespace PrileRix;

/// <summary>
/// Ricerca sulla posta: in locale e/o online, con criteri composti. I risultati delle
/// due ricerche vengono fusi in un unico elenco, aggiornato mentre la ricerca procede.
/// </summary>
internal static class SchermataRicerca
{
    /// <summary>
    /// Returns one root panel that stays in place while its content is thrown away and rebuilt on
    /// each redraw.
    /// </summary>
    internal static Control Costruiscifnz(FormPrincipale host)
    {
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
        // Index 0 must stay the "all accounts" entry with Contoid and Cartellaid 0, because
        // Normalizzaambitifnz and Avviaricercafnz treat index 0 as that scope.
        List<OpzioneAmbito> opzioni = [new OpzioneAmbito { Etichetta = "Tutti gli account", Contoid = 0, Cartellaid = 0 }];
        // Stores, for each account, the index of its account-wide option and of its folder
        // options. For example, account A with two folders and account B with one give 0 all, 1 A,
        // 2 and 3 A's folders, 4 B, 5 B's folder, so the groups are (A,1,[2,3]) and (B,4,[5]).
        List<(Account conto, int indiceapertura, List<int> indici)> gruppiambitoconto = [];
        foreach (Account conto in archivio.Elencacontifnz())
        {
            int indiceapertura = opzioni.Count;
            opzioni.Add(new OpzioneAmbito { Etichetta = "Account: " + conto.Nome, Contoid = conto.Id, Cartellaid = 0 });
            List<int> indici = [];
            foreach (Cartella cartella in archivio.Elencacartellefnz(conto.Id))
            {
                // Folders of type "TUTTI" get no scope option and no checkbox.
                if (cartella.Tipo == "TUTTI") continue;
                indici.Add(opzioni.Count);
                opzioni.Add(new OpzioneAmbito { Etichetta = "  " + conto.Nome + " - " + cartella.Nomevisibile, Contoid = conto.Id, Cartellaid = cartella.Id });
            }
            gruppiambitoconto.Add((conto, indiceapertura, indici));
        }
        // Selected indices into opzioni; the screen starts with only "all accounts" chosen.
        var indiciambito = new HashSet<int> { 0 };
        // Ids of accounts whose scope group is expanded; it lives outside the redraw, so a redraw
        // keeps the expanded state.
        var accordionambitoaperto = new HashSet<long>();
        var testo = "";
        var operatoreor = false;
        var esatta = false;
        var ambitotesto = 0;
        var mittente = "";
        var ambitoindirizzo = 0;
        // 0 = solo locale, 1 = solo online, 2 = combinato.
        var modo = 2;
        // 0 is everything, 1 to 3 are 7, 30 and 365 days, and 4 is the custom start in
        // periododaltesto; the order matches the labels of the period choice.
        var periodo = 0;
        var periododaltesto = "";
        var erroreperiododal = "";
        var conallegati = false;
        var nonlette = false;
        // Tells whether the criteria accordion is expanded; Aggiungiidfnz collapses it on the
        // first batch that adds results.
        var formaaperta = true;
        // Set true by Avviaricercafnz and reset in the finally of Cercafnz; the timer and the
        // buttons read it.
        var inesecuzione = false;
        // Set by Ferma; the scope loop checks it, and the searches poll it through the
        // continuation callbacks they receive.
        var fermarichiesta = false;
        var trovati = 0;
        // Sum of the totals reported by the local searches over all scopes so far.
        var totalestimato = 0;
        var cartellaonline = 0;
        var totalecartelleonline = 0;
        var mailonline = 0;
        var totalemailonline = 0;
        var erroreonline = "";
        var esito = "";
        // Null means no search has produced a list yet, so no results section is drawn; an empty
        // list shows "Nessun risultato.".
        List<Messaggio>? elenco = null;
        // Ids of the selected messages; any entry here puts the screen into selection mode.
        var selezionati = new List<long>();
        // Deleted from the results: a search still running leaves them out when it reloads the list. Each
        // delete assigns a new list, so the search thread always reads a whole one.
        List<long> eliminati = [];

        // The only control that outlives redraws: each redraw empties it and adds a new table.
        var contenitoreradice = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };

        // Scegliere "Tutti" azzera le altre scelte; scegliere altro toglie "Tutti".
        HashSet<int> Normalizzaambitifnz(HashSet<int> nuovo)
        {
            // The first index of nuovo that is not yet chosen is the one just ticked; -1 stands
            // for an untick. Ticking 0 over {2,3} gives {0}; ticking 2 over {0} gives {0,2}, then
            // 0 is dropped to give {2}; unticking the last option leaves an empty set, which falls
            // back to {0}.
            if (nuovo.FirstOrDefault(i => !indiciambito.Contains(i), -1) == 0) return [0];
            if (nuovo.Count == 0) return [0];
            var risultato = new HashSet<int>(nuovo);
            risultato.Remove(0);
            return risultato;
        }

        void Alternaambitofnz(int indice)
        {
            // Works on a copy so that Normalizzaambitifnz can compare it with the choice before
            // the toggle. Remove returns false for an absent index, which is then added.
            var nuovo = new HashSet<int>(indiciambito);
            if (!nuovo.Remove(indice)) nuovo.Add(indice);
            HashSet<int> normalizzato = Normalizzaambitifnz(nuovo);
            // Updates the same set in place with the normalized choice.
            indiciambito.Clear();
            foreach (int i in normalizzato) indiciambito.Add(i);
        }

        // Ridisegna a intervalli finché la ricerca è in corso e la schermata è ancora visibile.
        void Avviaaggiornamentofnz()
        {
            // A Windows Forms timer raises Tick on the UI thread, so the periodic redraws run
            // there.
            var timer = new System.Windows.Forms.Timer { Interval = 400 };
            timer.Tick += (_, _) =>
            {
                // When the root panel is disposed or detached, the user has left the screen, so
                // the timer shuts itself down without drawing.
                if (contenitoreradice.IsDisposed || contenitoreradice.Parent == null)
                {
                    timer.Stop();
                    timer.Dispose();
                    return;
                }
                // inesecuzione is read before the redraw, so the tick after the search ends still
                // paints the final list and outcome, also when the search ends during a redraw.
                bool finita = !inesecuzione;
                Ridisegnacorpofnz();
                if (finita)
                {
                    timer.Stop();
                    timer.Dispose();
                }
            };
            timer.Start();
        }

        // Handles the scopes in order, running local then online for each, and both feed
        // Aggiungiidfnz. The shared id set counts once a message found by overlapping scopes, such
        // as an account and one of its folders.
        async Task Cercafnz(List<OpzioneAmbito> scelte, long dal)
        {
            try
            {
                var ids = new HashSet<long>();
                // Adds up the local totals across scopes, so totalestimato grows with each scope
                // instead of being replaced.
                var accumulato = 0;

                void Aggiungiidfnz(IEnumerable<long> nuovi)
                {
                    // Reloads the list only when a batch adds at least one new id. trovati counts
                    // every id found, including ones deleted since, while elenco leaves out the
                    // ids in eliminati.
                    bool aggiunti = false;
                    foreach (long id in nuovi)
                    {
                        if (ids.Add(id)) aggiunti = true;
                    }
                    if (!aggiunti) return;
                    trovati = ids.Count;
                    elenco = archivio.Elencamessaggiliteperidfnz(ids.Except(eliminati).ToList());
                    if (formaaperta) formaaperta = false;
                }

                foreach (OpzioneAmbito scelta in scelte)
                {
                    // A stop is seen between scopes here; inside a scope it reaches the searches
                    // through the callbacks that return !fermarichiesta.
                    if (fermarichiesta) break;
                    // Modo 1 is online only, so the local search runs for modes 0 and 2, and the
                    // online one for modes 1 and 2.
                    if (modo != 1)
                    {
                        // The callbacks get blocks of ids, the local total for this scope, and a
                        // check that returns false once a stop is requested.
                        archivio.Cercaidlocalefnz(testo, scelta.Contoid, scelta.Cartellaid, mittente, dal, conallegati, nonlette, operatoreor, esatta, ambitotesto, ambitoindirizzo,
                            blocco => Aggiungiidfnz(blocco),
                            tot =>
                            {
                                accumulato += tot;
                                totalestimato = accumulato;
                            },
                            () => !fermarichiesta);
                    }
                    if (modo != 0 && !fermarichiesta)
                    {
                        try
                        {
                            // Each id found online is merged on its own. The progress callback
                            // reports folders done and total, and mails done and total, for the
                            // online progress line.
                            await Ricerca.Cercaonlinefnz(scelta, testo, mittente, dal, conallegati, nonlette, operatoreor, esatta, ambitotesto, ambitoindirizzo,
                                id => Aggiungiidfnz(new[] { id }),
                                (fatte, tot, mfatte, mtot) =>
                                {
                                    cartellaonline = fatte;
                                    totalecartelleonline = tot;
                                    mailonline = mfatte;
                                    totalemailonline = mtot;
                                },
                                () => !fermarichiesta);
                        }
                        catch (Exception ex)
                        {
                            // A failed online search for one scope is recorded and the loop goes
                            // on with the next scope; a later failure replaces the earlier
                            // message.
                            erroreonline = "Ricerca online non riuscita: " + Credenziali.Traducierrorefnz(ex);
                        }
                    }
                }
                // The final reload runs even when the last batch added nothing, so the list
                // reflects deletions made after that batch.
                elenco = archivio.Elencamessaggiliteperidfnz(ids.Except(eliminati).ToList());
                trovati = ids.Count;
                // A stop outranks an error in the outcome; the error text stays in erroreonline
                // for the banner.
                esito = fermarichiesta ? "fermata" : erroreonline.Length > 0 ? "errore" : "completata";
            }
            finally
            {
                // Being in finally, this also runs when an exception escapes, so the timer sees
                // the end, draws one last time and stops.
                inesecuzione = false;
            }
        }

        // Turns the current criteria into scopes and a start time, resets the progress state, then
        // launches the search and the timer.
        void Avviaricercafnz()
        {
            long dalpersonalizzato = 0;
            erroreperiododal = "";
            // A blank custom date leaves dalpersonalizzato at 0, which searches the whole period
            // like "Tutto".
            if (periodo == 4 && periododaltesto.Trim().Length > 0)
            {
                // The text must match "dd/MM/yyyy HH:mm" exactly, parsed with the Italian culture
                // from Utilita.
                if (DateTime.TryParseExact(periododaltesto.Trim(), "dd/MM/yyyy HH:mm", Utilita.Glolocaleitaliano, DateTimeStyles.None, out DateTime data))
                {
                    // Reads the value as local time and applies the local offset in force at that
                    // moment before converting it to Unix milliseconds.
                    dalpersonalizzato = new DateTimeOffset(data, TimeZoneInfo.Local.GetUtcOffset(data)).ToUnixTimeMilliseconds();
                }
                else
                {
                    // An invalid date shows the error under the field and starts no search; the
                    // previous results and state stay as they were.
                    erroreperiododal = "Data non valida: usare il formato gg/mm/aaaa hh:mm.";
                    Ridisegnacorpofnz();
                    return;
                }
            }
            inesecuzione = true;
            fermarichiesta = false;
            esito = "";
            erroreonline = "";
            trovati = 0;
            totalestimato = 0;
            cartellaonline = 0;
            totalecartelleonline = 0;
            mailonline = 0;
            totalemailonline = 0;
            elenco = null;
            selezionati.Clear();
            // Assigns a new empty list instead of clearing the old one, in line with how deletions
            // replace this list.
            eliminati = [];
            formaaperta = true;
            // Drops indices outside opzioni; if none remain, the search falls back to "all
            // accounts".
            List<OpzioneAmbito> scelte = indiciambito.Where(i => i >= 0 && i < opzioni.Count).Select(i => opzioni[i]).ToList();
            if (scelte.Count == 0) scelte = [opzioni[0]];
            int giorni = periodo switch
            {
                1 => 7,
                2 => 30,
                3 => 365,
                _ => 0
            };
            // The 24L makes the product a long: 365 days is 31,536,000,000 ms, more than an int
            // holds. For example, periodo 2 gives the current time minus 2,592,000,000 ms.
            long dal = periodo == 4
                ? dalpersonalizzato
                : giorni != 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - giorni * 24L * 60L * 60L * 1000L : 0;
            // Redraws right away so the Ferma button and the progress bar appear before the first
            // timer tick.
            AzioniMessaggio.Lanciasicurofnz("Cercafnz", () => Cercafnz(scelte, dal));
            Ridisegnacorpofnz();
            Avviaaggiornamentofnz();
        }

        // Rebuilt on every redraw from the current state. Text fields only write to their variable
        // without redrawing, while choices and checkboxes redraw at once.
        List<Control> Creacriterifnz()
        {
            List<Control> righe =
            [
                Componenti.Creacoppiacampifnz(
                    () => Componenti.Creacampotestofnz("Testo da cercare", testo, v => testo = v, false, false, null),
                    () => Componenti.Creacampotestofnz("Indirizzo (facoltativo)", mittente, v => mittente = v, false, false, null))
            ];
            righe.Add(Componenti.Creasceltacoloratafnz("Cercare l'indirizzo in:", ["Mittente (Da)", "A", "Cc", "Ovunque"],
                [Tema.Glocoloreaccento, Tema.Glocoloreaccento, Tema.Glocoloreaccento, Tema.Glocoloreaccento], ambitoindirizzo,
                v => { ambitoindirizzo = v; Ridisegnacorpofnz(); }));
            righe.Add(Componenti.Creacoppiacampifnz(
                () => Componenti.Creasceltacoloratafnz("Dove cercare il testo:", ["Ovunque", "Solo oggetto", "Solo corpo"],
                    [Tema.Glocoloreaccento, Tema.Glocoloreaccento, Tema.Glocoloreaccento], ambitotesto,
                    v => { ambitotesto = v; Ridisegnacorpofnz(); }),
                () => Componenti.Creasceltacoloratafnz("Dove cercare:", ["Solo locale", "Solo online", "Combinato"],
                    [Tema.Glocoloreaccento, Tema.Glocoloreaccento, Tema.Glocoloreaccento], modo,
                    v => { modo = v; Ridisegnacorpofnz(); })));
            righe.Add(Componenti.Creacoppiacampifnz(
                () => Componenti.Creaopzioneaspuntafnz(operatoreor, "Operatore OR tra le parole (invece di AND)", () => { operatoreor = !operatoreor; Ridisegnacorpofnz(); }, true),
                () => Componenti.Creaopzioneaspuntafnz(esatta, "Corrispondenza esatta (solo parola intera)", () => { esatta = !esatta; Ridisegnacorpofnz(); }, true)));
            righe.Add(Componenti.Creacoppiacampifnz(
                () => Componenti.Creaopzioneaspuntafnz(conallegati, "Solo messaggi con allegati", () => { conallegati = !conallegati; Ridisegnacorpofnz(); }, true),
                () => Componenti.Creaopzioneaspuntafnz(nonlette, "Solo messaggi non letti", () => { nonlette = !nonlette; Ridisegnacorpofnz(); }, true)));
            righe.Add(Componenti.Creaetichettafnz("Ambito:", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 10, 0, 0), null, null, false));
            foreach (var gruppo in gruppiambitoconto)
            {
                // An account with an empty name is titled by its address in the accordion header.
                string nome = gruppo.conto.Nome.Length > 0 ? gruppo.conto.Nome : gruppo.conto.Indirizzo;
                // The badge counts only the selected folder entries; a selected account-wide entry
                // is not counted.
                int scelti = gruppo.indici.Count(i => indiciambito.Contains(i));
                bool aperto = accordionambitoaperto.Contains(gruppo.conto.Id);
                righe.Add(Componenti.Creagruppofisarmonicafnz(nome, scelti, aperto, () =>
                {
                    if (!accordionambitoaperto.Remove(gruppo.conto.Id)) accordionambitoaperto.Add(gruppo.conto.Id);
                    Ridisegnacorpofnz();
                }, () =>
                {
                    List<Control> voci =
                    [
                        Componenti.Creaopzioneaspuntafnz(indiciambito.Contains(gruppo.indiceapertura), opzioni[gruppo.indiceapertura].Etichetta, () =>
                        {
                            Alternaambitofnz(gruppo.indiceapertura);
                            Ridisegnacorpofnz();
                        }, true)
                    ];
                    foreach (int indice in gruppo.indici)
                    {
                        voci.Add(Componenti.Creaopzioneaspuntafnz(indiciambito.Contains(indice), opzioni[indice].Etichetta, () =>
                        {
                            Alternaambitofnz(indice);
                            Ridisegnacorpofnz();
                        }, true));
                    }
                    return Componenti.Creacolonnafnz(voci);
                }, Tema.Coloreaccountfnz(gruppo.conto.Colore), null));
            }
            righe.Add(Componenti.Creaetichettafnz("Periodo:", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 10, 0, 0), null, null, false));
            righe.Add(Componenti.Creasceltacoloratafnz("", ["Tutto", "7 giorni", "30 giorni", "365 giorni", "Personalizzato"],
                [Tema.Glocoloreaccento, Tema.Glocoloreaccento, Tema.Glocoloreaccento, Tema.Glocoloreaccento, Tema.Glocoloreaccento], periodo,
                v => { periodo = v; Ridisegnacorpofnz(); }));
            // The date field and its error appear only while "Personalizzato" is chosen.
            if (periodo == 4)
            {
                righe.Add(Componenti.Creacampotestofnz("Dal (gg/mm/aaaa hh:mm)", periododaltesto, v => periododaltesto = v, false, false, null));
                if (erroreperiododal.Length > 0)
                    righe.Add(Componenti.Creaetichettafnz(erroreperiododal, null, false, Tema.Glocoloreerrore, DockStyle.Top, new Padding(0, 4, 0, 0), null, null, true));
            }
            var pulsanti = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 12, 0, 0)
            };
            // While a search runs, only Ferma is shown; it just raises the flag, which the search
            // sees at its next check.
            if (inesecuzione)
            {
                pulsanti.Controls.Add(Componenti.Creapulsantetestofnz("Ferma", Tema.Glocoloreerrore, () =>
                {
                    fermarichiesta = true;
                    Ridisegnacorpofnz();
                }));
            }
            else
            {
                var cerca = new PulsanteArrotondato
                {
                    Text = "Cerca",
                    BackColor = Tema.Glocoloreaccento,
                    ForeColor = Componenti.Coloretestosusfondofnz(Tema.Glocoloreaccento),
                    Height = 36,
                    Width = 120
                };
                cerca.Click += (_, _) => Avviaricercafnz();
                pulsanti.Controls.Add(cerca);
            }
            righe.Add(pulsanti);
            return righe;
        }

        // Unread messages get bold text and the panel background. In selection mode a click
        // toggles the row; otherwise it opens the message.
        Control Crearigamessaggiofnz(Messaggio m, List<Messaggio> elencoattuale, bool inselezione)
        {
            var riga = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(14, 8, 14, 8),
                BackColor = m.Letto ? Tema.Glocoloresfondo : Tema.Glocolorepannello
            };
            FontStyle stile = m.Letto ? FontStyle.Regular : FontStyle.Bold;
            var intestazione = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 24,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            intestazione.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Uses the list screen's date column width so dates line up the same way on both
            // screens.
            intestazione.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SchermataLista.Glolarghezzacolonnadata));
            var etichettamittente = new Label
            {
                Text = (selezionati.Contains(m.Id) ? "[x] " : "") + Utilita.Nomebrevemittentefnz(m.Mittente),
                ForeColor = Tema.Glocoloretesto,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", Tema.Glotagliafontnormale, stile),
                AutoEllipsis = true,
                UseCompatibleTextRendering = true,
                BackColor = Color.Transparent
            };
            var etichettadata = new Label
            {
                Text = Utilita.Formatadatabrevefnz(m.Dataora),
                ForeColor = Tema.Glocoloretesto,
                Font = new Font("Segoe UI", Tema.Glotagliafontnota),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true,
                UseCompatibleTextRendering = true,
                BackColor = Color.Transparent
            };
            intestazione.Controls.Add(etichettamittente, 0, 0);
            intestazione.Controls.Add(etichettadata, 1, 0);
            var etichettaoggetto = new Label
            {
                Text = (m.Conallegati ? "[allegati] " : "") + (m.Oggetto.Length > 0 ? m.Oggetto : "(senza oggetto)"),
                ForeColor = Tema.Glocoloretesto,
                Dock = DockStyle.Top,
                Height = 22,
                Font = new Font("Segoe UI", Tema.Glotagliafontnormale, stile),
                AutoEllipsis = true,
                UseCompatibleTextRendering = true,
                BackColor = Color.Transparent
            };
            // With Dock Top, the control added later takes the top edge, so the header ends up
            // above the subject line.
            riga.Controls.Add(etichettaoggetto);
            riga.Controls.Add(intestazione);
            Componenti.Collegaclicfnz(riga, () =>
            {
                if (inselezione)
                {
                    if (!selezionati.Remove(m.Id)) selezionati.Add(m.Id);
                    Ridisegnacorpofnz();
                    return;
                }
                // Passes the ids of the list shown at this redraw, in display order, to the
                // reading screen.
                Navigazione.Vaifnz(new Schermata.Lettura(m.Id, elencoattuale.Select(x => x.Id).ToList()));
                host.Applicaschermatacorrentefnz();
            }, null);
            // A right click only adds a row to the selection and never removes it.
            riga.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Right && !selezionati.Contains(m.Id))
                {
                    selezionati.Add(m.Id);
                    Ridisegnacorpofnz();
                }
            };
            return riga;
        }

        List<Control> Creacontenutofnz(bool inselezione)
        {
            List<Control> righe =
            [
                Componenti.Creagruppofisarmonicafnz(testo.Trim().Length > 0 ? "Criteri di ricerca: " + testo : "Criteri di ricerca", null, formaaperta, () =>
                {
                    formaaperta = !formaaperta;
                    Ridisegnacorpofnz();
                }, () => Componenti.Creacolonnafnz(Creacriterifnz()), null, null)
            ];
            if (inesecuzione)
            {
                righe.Add(new ProgressBar { Dock = DockStyle.Top, Height = 6, Style = ProgressBarStyle.Marquee, Margin = new Padding(0, 4, 0, 0) });
                // The "of" form appears only when the local estimate exceeds the count: found 12
                // with an estimate of 40 gives "Trovate 12 di 40".
                string avanzamento = totalestimato > trovati ? "Trovate " + trovati + " di " + totalestimato : "Trovate " + trovati;
                righe.Add(Componenti.Creaetichettafnz(avanzamento, null, false, null, DockStyle.Top, new Padding(0, 4, 0, 0), null, null, false));
                // The online progress line appears only after the online search has reported a
                // folder total above zero.
                if (totalecartelleonline > 0)
                {
                    string avanzamentoonline = "Ricerca online: cartella " + cartellaonline + " di " + totalecartelleonline + ", mail " + mailonline + " di " + totalemailonline;
                    righe.Add(Componenti.Creaetichettafnz(avanzamentoonline, null, false, null, DockStyle.Top, new Padding(0, 0, 0, 4), null, null, false));
                }
            }
            // The banner is shown only after the search ends, and only for a stop or an error; a
            // completed search shows none.
            if (!inesecuzione && (esito == "fermata" || esito == "errore"))
            {
                righe.Add(new Label
                {
                    Text = esito == "fermata" ? "Ricerca fermata." : "Ricerca interrotta da un errore (" + erroreonline + ").",
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    Font = new Font("Segoe UI", Tema.Glotagliafontnormale, FontStyle.Bold),
                    ForeColor = esito == "fermata" ? Tema.Glocoloreavviso : Tema.Glocoloreerrore,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 4, 0, 4)
                });
                righe.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Tema.Glocoloreseparatore, Margin = new Padding(0, 0, 0, 4) });
            }
            // Reads elenco once, so the empty check and every row use the same list even if the
            // search replaces it meanwhile.
            List<Messaggio>? risultati = elenco;
            if (risultati != null)
            {
                if (risultati.Count == 0)
                {
                    righe.Add(Componenti.Crearigaelencofnz("Nessun risultato.", null, false, Tema.Glocoloretestoattenuato, null, null, false));
                }
                else
                {
                    foreach (Messaggio m in risultati)
                    {
                        righe.Add(Crearigamessaggiofnz(m, risultati, inselezione));
                        righe.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Tema.Glocoloreseparatore });
                    }
                }
            }
            return righe;
        }

        // Rebuilds the whole screen: an optional selection bar, the header and the scrolling body.
        void Ridisegnacorpofnz()
        {
            bool inselezione = selezionati.Count > 0;
            // Snapshot of the selected messages that are in the current list; the delete action
            // works on this snapshot.
            List<Messaggio> selezionemessaggi = elenco?.Where(m => selezionati.Contains(m.Id)).ToList() ?? [];
            var tabella = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = inselezione ? 3 : 2,
                BackColor = Tema.Glocoloresfondo
            };
            int riga = 0;
            if (inselezione)
            {
                tabella.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
                tabella.Controls.Add(SchermataLista.Creabarraselezionefnz(host, selezionemessaggi, () =>
                {
                    // Deletion works on the snapshot taken at this redraw, then takes the deleted
                    // messages off the results, also for a search still running, and clears the
                    // selection.
                    foreach (Messaggio m in selezionemessaggi) AzioniMessaggio.Eliminamessaggioserverfnz(m);
                    // Takes the deleted messages off the shown list at once, without waiting for
                    // the next reload.
                    elenco = elenco?.Where(m => !selezionati.Contains(m.Id)).ToList();
                    eliminati = [.. eliminati, .. selezionati];
                    selezionati.Clear();
                    Ridisegnacorpofnz();
                }, () =>
                {
                    selezionati.Clear();
                    Ridisegnacorpofnz();
                }), 0, riga++);
            }
            tabella.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
            tabella.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // In selection mode the title shows how many messages are selected instead of the
            // screen name.
            Panel intestazione = Componenti.Creaintestazioneschermofnz(inselezione ? selezionati.Count + " selez." : Tema.Titolofnz() + " - Cerca", () =>
            {
                // Back navigates to the previous screen and asks the host to show it.
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
            }, null, null, null);
            Panel corpo = Componenti.Creacolonnascorrevolefnz(Creacontenutofnz(inselezione));
            tabella.Controls.Add(intestazione, 0, riga++);
            tabella.Controls.Add(corpo, 0, riga);
            // Empties the root panel before the new table goes in, so only one body is ever shown.
            Componenti.Svuotafnz(contenitoreradice);
            contenitoreradice.Controls.Add(tabella);
        }

        // First draw, before any search: the criteria form is open and no results section exists.
        Ridisegnacorpofnz();
        return contenitoreradice;
    }
}
