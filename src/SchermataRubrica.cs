/*
 * Builds the address book screen as a control tree: a search bar, an error line, a most-used panel
 * and a virtual list of contacts. The local lists elencocontatti and associazionicontatti, along
 * with filtro, are shared by every handler, and only ridisegnacorpofnz replaces them from the
 * archive. The list reads those lists on demand. Each keystroke restarts a 300 ms timer, and its
 * tick reloads the screen. Double-clicking a contact, or clicking a most-used row, creates a draft
 * and opens the editor. The right-click menu either opens the contact form or deletes the contact
 * and reloads.
 */
namespace PrileRix
{
    /// <summary>Rubrica contatti: cerca, filtro per nome o indirizzo, clic su un contatto per aprire l'editor gia' compilato, aggiungi nuovo contatto a mano.</summary>
    internal static class SchermataRubrica
    {
        /// <summary>Costruisce la schermata: campo di ricerca con breve attesa dopo la digitazione, elenco dei contatti, indirizzi piu' usati quando il
        /// filtro e' vuoto, menu contestuale per modificare o eliminare un contatto.</summary>
        internal static Control Costruiscifnz(FormPrincipale host)
        {
            var archivio = ArchivioAccesso.Archiviofnz();
            // The accounts are read once, when the screen is built, and ridisegnacorpofnz never
            // reloads them. So Scrivialcontattofnz, the colours and the form all keep using this
            // snapshot.
            var conti = archivio.Elencacontifnz();

            List<Contatto> elencocontatti = new List<Contatto>();
            Dictionary<long, List<long>> associazionicontatti = new Dictionary<long, List<long>>();
            string filtro = "";

            var radice = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Tema.Glocoloresfondo };
            radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            radice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var erroreapertura = Componenti.Creaetichettafnz("", null, false, Tema.Glocoloreerrore, DockStyle.Top, new Padding(12, 0, 12, 4), null, null, true);
            erroreapertura.Visible = false;

            // This is an empty placeholder, because the handlers below capture this variable
            // before the real body is assigned further down. Since they capture the variable and
            // not its value, they call whatever delegate it holds when they run.
            Action ridisegnacorpofnz = delegate { };

            radice.Controls.Add(Componenti.Creaintestazioneschermofnz(Tema.Titolofnz() + " - Rubrica", delegate
            {
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
            }, null, null, new List<Control> { Componenti.Creapulsantetestofnz("Nuovo contatto", Tema.Glocoloreaccento, delegate
            {
                // A new Contatto has Id 0, so the form is titled as a new contact and starts with
                // every account ticked.
                Aprieditorcontattofnz(new Contatto(), null, null, null, "");
            })}), 0, 0);

            // ListView in VirtualMode: le voci si creano su richiesta man mano che la lista scorre; l'unica colonna segue la larghezza del controllo
            var listarubrica = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                HeaderStyle = ColumnHeaderStyle.None,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false,
                VirtualMode = true,
                BorderStyle = BorderStyle.None,
                BackColor = Tema.Glocoloresfondo,
                Font = new Font("Segoe UI", Tema.Glotagliafontnormale)
            };
            // Details view shows nothing without a column, so one column with an empty header
            // carries the whole label.
            listarubrica.Columns.Add("");
            listarubrica.Resize += delegate
            {
                // Math.Max keeps the width from going negative when the client area is narrower
                // than 4 pixels.
                if (listarubrica.Columns.Count > 0) listarubrica.Columns[0].Width = Math.Max(0, listarubrica.ClientSize.Width - 4);
            };
            listarubrica.RetrieveVirtualItem += delegate (object? mittente, RetrieveVirtualItemEventArgs e)
            {
                // ItemIndex stays below VirtualListSize, which ridisegnacorpofnz sets from
                // elencocontatti.Count. That keeps this indexing in step with the current list.
                Contatto contatto = elencocontatti[e.ItemIndex];
                e.Item = new ListViewItem(Etichettacontattofnz(contatto)) { ForeColor = Colorecontattofnz(contatto, conti, associazionicontatti) };
            };
            listarubrica.MouseDoubleClick += delegate (object? mittente, MouseEventArgs e)
            {
                // HitTest gives a null item when the click lands below the last row, so empty
                // space does nothing.
                ListViewItem? item = listarubrica.HitTest(e.Location).Item;
                if (item != null) Scrivialcontattofnz(elencocontatti[item.Index]);
            };
            ContextMenuStrip menucontestocontatto = new ContextMenuStrip();
            Componenti.Applicatemamenufnz(menucontestocontatto);
            listarubrica.MouseUp += delegate (object? mittente, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Right) return;
                ListViewItem? item = listarubrica.HitTest(e.Location).Item;
                if (item == null) return;
                item.Selected = true;
                // The contact is captured here, not its index, so Modifica and Elimina act on the
                // clicked contact even if the list is reloaded while the menu is open.
                Contatto contattoselezionato = elencocontatti[item.Index];
                // One menu is reused for every click, so its items are cleared first; otherwise
                // the entries would pile up.
                menucontestocontatto.Items.Clear();
                menucontestocontatto.Items.Add("Modifica", null, delegate { Aprieditorcontattofnz(contattoselezionato, null, null, null, ""); });
                menucontestocontatto.Items.Add("Elimina", null, delegate
                {
                    // The prompt shows the name, or the address when the name is empty.
                    Componenti.Mostradialogoconfermafnz(host, "Elimina contatto", "Eliminare dalla rubrica " + (contattoselezionato.Nome.Length > 0 ? contattoselezionato.Nome : contattoselezionato.Indirizzo) + "?", "Elimina", delegate
                    {
                        archivio.Eliminacontattofnz(contattoselezionato.Id);
                        ridisegnacorpofnz();
                    });
                });
                menucontestocontatto.Show(listarubrica, e.Location);
            };

            var messaggiovuoto = Componenti.Creaetichettafnz("Nessun contatto in rubrica. Si riempie da sola con gli indirizzi delle mail ricevute e spedite.", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(16), null, null, true);
            messaggiovuoto.BackColor = Tema.Glocoloresfondo;
            messaggiovuoto.Visible = false;

            var corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };
            corpocontenitore.Controls.Add(listarubrica);
            corpocontenitore.Controls.Add(messaggiovuoto);
            // This is the search debounce. Because each keystroke restarts it, typing three
            // letters quickly causes a single reload 300 ms after the last one.
            var timerricerca = new System.Windows.Forms.Timer { Interval = 300 };
            timerricerca.Tick += delegate
            {
                timerricerca.Stop();
                // Se la schermata e' gia' stata chiusa il timer si libera senza ridisegnare
                if (corpocontenitore.IsDisposed) { timerricerca.Dispose(); return; }
                ridisegnacorpofnz();
            };

            var pannellopiuusati = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top, BackColor = Tema.Glocoloresfondo };
            Componenti.Abilitadoppiobufferfnz(pannellopiuusati);

            var cornicebarra = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 4, BackColor = Tema.Glocoloresfondo };
            cornicebarra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            cornicebarra.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cornicebarra.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cornicebarra.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cornicebarra.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Stop followed by Start resets the interval, so the reload waits for a pause in
            // typing.
            cornicebarra.Controls.Add(Componenti.Creacampotestofnz("Cerca nome o indirizzo", filtro, delegate (string v) { filtro = v; timerricerca.Stop(); timerricerca.Start(); }, false, false, null), 0, 0);
            cornicebarra.Controls.Add(erroreapertura, 0, 1);
            cornicebarra.Controls.Add(Componenti.Creaetichettafnz("Clic destro su un contatto per modificarlo o eliminarlo.", null, false, Tema.Glocoloretestoattenuato, DockStyle.Top, new Padding(0, 0, 0, 4), null, null, false), 0, 2);
            cornicebarra.Controls.Add(pannellopiuusati, 0, 3);

            ridisegnacorpofnz = delegate
            {
                // A filter made only of spaces counts as empty and shows the whole address book.
                // Otherwise the untrimmed text is passed to the search.
                elencocontatti = filtro.Trim().Length > 0 ? archivio.Cercacontattifnz(filtro) : archivio.Elencacontattifnz();
                // Associations are reloaded with the list so that colours reflect accounts changed
                // by the form or by a deletion.
                associazionicontatti = archivio.Tutteassociazionicontattifnz();
                listarubrica.VirtualListSize = elencocontatti.Count;
                // Exactly one of the list and the empty-book message is visible at a time.
                listarubrica.Visible = elencocontatti.Count > 0;
                messaggiovuoto.Visible = elencocontatti.Count == 0;
                // A virtual list keeps no items, so invalidating makes it request every visible
                // row again from the new elencocontatti.
                listarubrica.Invalidate();

                // Layout is suspended while the panel is emptied and refilled, so it runs once at
                // ResumeLayout.
                pannellopiuusati.SuspendLayout();
                Componenti.Svuotafnz(pannellopiuusati);
                // The most-used addresses appear only with an empty filter; while searching, the
                // panel stays empty and takes no space.
                List<Contatto> piuusati = filtro.Trim().Length == 0 ? archivio.Indirizzipiuusatifnz(Impostazioni.Glonumerosuggerimentiindirizzi) : new List<Contatto>();
                if (piuusati.Count > 0)
                {
                    Label intestazione = Componenti.Creaetichettafnz("Piu' usati", null, false, Tema.Glocoloretesto, DockStyle.Top, new Padding(0, 4, 0, 2), null, null, false);
                    intestazione.Font = new Font(intestazione.Font, FontStyle.Bold);
                    pannellopiuusati.Controls.Add(intestazione);
                    foreach (Contatto contattopiuusato in piuusati)
                    {
                        string etichetta = Etichettacontattofnz(contattopiuusato);
                        Label riga = Componenti.Creaetichettafnz(etichetta, null, false, Colorecontattofnz(contattopiuusato, conti, associazionicontatti), DockStyle.Top, new Padding(0, 2, 0, 2), null, null, true);
                        riga.Cursor = Cursors.Hand;
                        // Each iteration's foreach variable is captured, so every row opens its
                        // own contact.
                        riga.Click += delegate (object? mittente, EventArgs e) { Scrivialcontattofnz(contattopiuusato); };
                        pannellopiuusati.Controls.Add(riga);
                    }
                }
                pannellopiuusati.ResumeLayout();
            };
            // The first call fills the list and the panel before the control is returned.
            ridisegnacorpofnz();

            radice.Controls.Add(cornicebarra, 0, 1);
            radice.Controls.Add(corpocontenitore, 0, 2);
            return radice;

            void Scrivialcontattofnz(Contatto contatto)
            {
                // Writing needs at least one account; otherwise the error line under the search
                // box explains why nothing opens.
                if (conti.Count == 0)
                {
                    erroreapertura.Text = "Aggiungi prima un account per poter scrivere una mail.";
                    erroreapertura.Visible = true;
                    return;
                }
                erroreapertura.Visible = false;
                // The draft always uses the first account in the snapshot.
                Bozza bozza = Invio.Nuovabozzafnz(conti[0].Id);
                // The recipient is "Name <address>" when the contact has a name, and just the
                // address otherwise.
                bozza.A = contatto.Nome.Length > 0 ? contatto.Nome + " <" + contatto.Indirizzo + ">" : contatto.Indirizzo;
                // The draft is saved with id 0 and the returned value becomes its Id. The editor
                // screen is then opened with that Id.
                bozza.Id = archivio.Salvabozzafnz(0, bozza.Contoid, Invio.Bozzajsonfnz(bozza));
                Navigazione.Vaifnz(new Schermata.Editor(bozza.Id, bozza.Contoid, false, false));
                host.Applicaschermatacorrentefnz();
            }

            void Aprieditorcontattofnz(Contatto contatto, List<long>? contiselezionatipreimpostato = null, string? nomepreimpostato = null, string? indirizzopreimpostato = null, string erroreiniziale = "")
            {
                // On a retry the previous ticks are kept. Otherwise an existing contact starts
                // from its stored accounts, and a new one starts with all accounts.
                List<long> contiselezionati = contiselezionatipreimpostato ?? (contatto.Id != 0 ? archivio.Conticontattofnz(contatto.Id) : conti.Select(c => c.Id).ToList());
                string nomecampo = nomepreimpostato ?? contatto.Nome;
                string indirizzocampo = indirizzopreimpostato ?? contatto.Indirizzo;
                string erroreform = erroreiniziale;
                // Annulla does nothing. Salva takes the values typed into the fields, which the
                // field callbacks keep in the captured locals.
                Componenti.Mostrafinestraruolifnz(host, contatto.Id == 0 ? "Nuovo contatto" : "Modifica contatto", "", new List<PulsanteDialogo>
                {
                    new PulsanteDialogo("Annulla", "annulla", delegate { }),
                    new PulsanteDialogo("Salva", "conferma", delegate
                    {
                        // An empty string means the save succeeded. Any other text is an error
                        // message.
                        string errore = archivio.Salvacontattomanualefnz(contatto.Id, indirizzocampo, nomecampo, contiselezionati);
                        if (errore.Length == 0) { ridisegnacorpofnz(); return; }
                        // On an error the form reopens with the same contact, ticks, name and
                        // address, plus the message, so nothing typed is lost.
                        Aprieditorcontattofnz(contatto, contiselezionati, nomecampo, indirizzocampo, errore);
                    })
                }, delegate { }, true, delegate
                {
                    var controlli = new List<Control>
                    {
                        Componenti.Creacampotestofnz("Nome (facoltativo)", nomecampo, delegate (string v) { nomecampo = v; }, false, false, null),
                        Componenti.Creacampotestofnz("Indirizzo", indirizzocampo, delegate (string v) { indirizzocampo = v; }, false, false, null)
                    };
                    // The account ticks appear only with two or more accounts. With one account,
                    // contiselezionati keeps the list built above, and a new contact gets that
                    // account.
                    if (conti.Count > 1)
                    {
                        controlli.Add(Componenti.Creaetichettafnz("Associa a quale account:", null, false, null, DockStyle.Top, new Padding(0, 8, 0, 0), null, null, false));
                        foreach (Account conto in conti)
                        {
                            controlli.Add(Componenti.Creaopzioneaspuntafnz(contiselezionati.Contains(conto.Id), conto.Nome, delegate
                            {
                                // Each tick toggles membership in the shared list that Salva
                                // passes to the archive.
                                if (contiselezionati.Contains(conto.Id)) contiselezionati.Remove(conto.Id);
                                else contiselezionati.Add(conto.Id);
                            }, true));
                        }
                    }
                    // The fixed 380 width keeps a long error message from widening the dialog.
                    if (erroreform.Length > 0) controlli.Add(Componenti.Creaetichettafnz(erroreform, null, false, Tema.Glocoloreerrore, DockStyle.Top, new Padding(0, 8, 0, 0), new Size(380, 0), null, false));
                    return Componenti.Creacolonnafnz(controlli);
                });
            }
        }

        /// <summary>Colore del primo account associato al contatto che abbia un colore impostato, altrimenti il colore normale del testo.</summary>
        private static Color Colorecontattofnz(Contatto contatto, List<Account> conti, Dictionary<long, List<long>> associazionicontatti)
        {
            // A contact with no associations gets an empty list, which gives the plain text
            // colour.
            List<long> contiassociati = associazionicontatti.GetValueOrDefault(contatto.Id, new List<long>());
            // The order of conti decides which colour wins when several associated accounts have
            // one. A Colore of 0 counts as no colour.
            Account? conto = conti.FirstOrDefault(c => contiassociati.Contains(c.Id) && c.Colore != 0);
            if (conto == null) return Tema.Glocoloretesto;
            return Tema.Coloreaccountfnz(conto.Colore);
        }

        /// <summary>Nome (se presente) e indirizzo su un'unica riga; senza nome resta il solo indirizzo.</summary>
        internal static string Etichettacontattofnz(Contatto contatto)
        {
            // For example, a name N with address A gives "N   -   A", and an empty name gives just
            // "A". Both the list rows and the most-used rows use this label.
            return contatto.Nome.Length > 0 ? contatto.Nome + "   -   " + contatto.Indirizzo : contatto.Indirizzo;
        }
    }
}
